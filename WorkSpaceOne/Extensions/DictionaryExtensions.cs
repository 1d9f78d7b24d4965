/*
 * Looks up a string by key, returning an empty string when the key is missing or the lookup
 * throws, as it does for a null key.
 */
using System.Collections.Generic;

namespace WorkSpaceOne.Extensions
{
  internal static class DictionaryExtensions
  {
    internal static string GetValueFromKey<T>(this Dictionary<T, string> dictionary, T key)
    {
      try
      {
        return dictionary.TryGetValue(key, out string value) ? value : string.Empty;
      }
      catch (System.Exception)
      {
        return string.Empty;
      }
    }
  }
}
