using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace Welrotec.Nexus.CommandLine
{
	/// <summary> A parameter of a [Verb] method, given by position or by its [Named] flags </summary>
	sealed class CliParameter
	{
		public readonly ParameterInfo Parameter;
		public readonly NamedAttribute Named;

		public CliParameter(ParameterInfo parameter)
		{
			Parameter = parameter;
			Named = parameter.GetCustomAttribute<NamedAttribute>();
		}

		public IEnumerable<string> Matches => Flags(Named?.ShortFlag, Named?.LongFlag, Parameter.Name);

		public bool Documented => Parameter.GetCustomAttribute<UndocumentedAttribute>() == null;

		/// <summary>
		/// The first value wins: a later value returns false without being converted. A value that
		/// does not convert throws CliParseException.
		/// </summary>
		public bool TryProvide(string val, Dictionary<ParameterInfo, object> values)
		{
			if (values.ContainsKey(Parameter))
			{
				return false;
			}
			values.Add(Parameter, Convert(val, Parameter.ParameterType, Parameter.Name));
			return true;
		}

		public object ValueFrom(Dictionary<ParameterInfo, object> values)
		{
			if (values.TryGetValue(Parameter, out var value))
			{
				return value;
			}
			// A missing required parameter yields null here. VerifyProvided is what rejects it.
			return Parameter.HasDefaultValue ? Parameter.DefaultValue : null;
		}

		public void VerifyProvided(string actionName, Dictionary<ParameterInfo, object> values)
		{
			if (!values.ContainsKey(Parameter) && !Parameter.HasDefaultValue)
			{
				throw new CliParseException($"'{actionName}' requires a value for '{Parameter.Name}'");
			}
		}

		/// <summary> The short and long flags, or the member's own name when there are none </summary>
		internal static IEnumerable<string> Flags(string shortFlag, string longFlag, string name)
		{
			// The member name is used only when neither flag is set.
			if (shortFlag == null && longFlag == null)
			{
				yield return name;
			}
			if (shortFlag != null)
			{
				yield return shortFlag;
			}
			if (longFlag != null)
			{
				yield return longFlag;
			}
		}

		internal static object Convert(string val, Type type, string name)
		{
			try
			{
				// Converts with the invariant culture, so "1.5" parses the same on any system
				// locale.
				return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(val);
			}
			catch (Exception)
			{
				throw new CliParseException($"Value '{val}' for '{name}' is not a valid {type.Name}");
			}
		}
	}
}
