/*
 * Returns an enum value's DescriptionAttribute text, falling back to the value's name when no
 * attribute is present or reflection fails.
 */
using System;

using System.Linq;

using System.ComponentModel;
namespace WorkSpaceOne.Extensions
{
  internal static class EnumExtensions
  {
    internal static string GetDescription(this Enum source)
    {
      try
      {
        DescriptionAttribute[] attributes = (DescriptionAttribute[])source.GetType().GetField(source.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
        if (attributes.Any())
        {
          return attributes[0].Description;
        }

        return source.ToString();
      }
      catch (Exception)
      {
        // This path is reached for values with no matching field, such as undefined numbers, where
        // GetField returns null.
        return source.ToString();
      }
    }
  }
}
