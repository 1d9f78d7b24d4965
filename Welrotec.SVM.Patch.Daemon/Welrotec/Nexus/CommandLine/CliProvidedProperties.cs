/*
 * Gathers named CLI property values, looked up case-insensitively by each property's match names,
 * then assigns them to an object through reflection. Values are keyed by PropertyInfo, so
 * SetProperties sets only the properties that were provided.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Welrotec.Nexus.CommandLine
{
	sealed class CliProvidedProperties
	{
		private IReadOnlyList<CliProperty> Properties;
		private Dictionary<PropertyInfo, object> Values;
		private IReadOnlyDictionary<string, CliProperty> PropertyLookup;

		public CliProvidedProperties(IReadOnlyList<CliProperty> allProperties)
		{
			Properties = allProperties;
			Values = new Dictionary<PropertyInfo, object>(Properties.Count);
			var lookup = new Dictionary<string, CliProperty>(StringComparer.OrdinalIgnoreCase);
			foreach (var property in allProperties)
			{
				foreach (var match in property.Matches)
				{
					// A duplicate match name across properties makes Add throw.
					lookup.Add(match, property);
				}
			}
			PropertyLookup = lookup;
		}

		public bool TryProvideNamed(string name, string val)
		{
			if (!PropertyLookup.TryGetValue(name, out var property))
			{
				return false;
			}
			// Unlike parameters, a refused value is returned as false instead of raising
			// CliParseException.
			return property.TryProvideNamed(name, val, Values);
		}

		public bool TryGetNamed(string property, out object value)
		{
			value = null;
			if (!PropertyLookup.TryGetValue(property, out var prop))
			{
				return false;
			}
			value = prop.ValueFrom(Values);
			return true;
		}

		public void SetProperties<T>(T instance) where T : class
		{
			foreach (var item in Values)
			{
				// PropertyInfo.SetValue throws if instance lacks the property or the stored value
				// does not fit its type.
				item.Key.SetValue(instance, item.Value);
			}
		}
	}
}
