using System.Collections.Generic;
using System.Reflection;

namespace Welrotec.Nexus.CommandLine
{
	/// <summary> A [Named] property of the type, an option that goes with every verb </summary>
	sealed class CliProperty
	{
		public readonly PropertyInfo Property;
		public readonly NamedAttribute Named;

		public CliProperty(PropertyInfo property, NamedAttribute named)
		{
			Property = property;
			Named = named;
		}

		public IEnumerable<string> Matches => CliParameter.Flags(Named.ShortFlag, Named.LongFlag, Property.Name);

		public bool Documented => Property.GetCustomAttribute<UndocumentedAttribute>() == null;

		/// <summary>
		/// Unlike a parameter, an option given twice throws instead of returning false. The name in
		/// the message is the flag as typed.
		/// </summary>
		public bool TryProvideNamed(string name, string val, Dictionary<PropertyInfo, object> values)
		{
			if (values.ContainsKey(Property))
			{
				throw new CliParseException($"Option '{name}' already provided; new value '{val}', prior value '{values[Property]}'");
			}
			values.Add(Property, CliParameter.Convert(val, Property.PropertyType, name));
			return true;
		}

		public object ValueFrom(Dictionary<PropertyInfo, object> values)
		{
			// An option that was not given yields null, not a default.
			return values.TryGetValue(Property, out var value) ? value : null;
		}
	}
}
