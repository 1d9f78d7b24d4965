/*
 * Collects argument values for one CLI action's parameters during parsing, then returns them in
 * parameter order. Each parameter can be reached under every name in its Matches, compared
 * case-insensitively. Values live in one dictionary keyed by ParameterInfo, which each
 * CliParameter reads and writes. Feed each argument to TryProvideNamed or TryProvidePositional,
 * then call Validate, then read with GetValue or ToArray.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Welrotec.Nexus.CommandLine
{
	sealed class CliProvidedParameters
	{
		private readonly CliAction Action;
		private readonly IReadOnlyList<CliParameter> Parameters;
		private readonly Dictionary<ParameterInfo, object> Values;
		private readonly IReadOnlyDictionary<string, CliParameter> ParameterLookup;

		public CliProvidedParameters(CliAction action)
		{
			Action = action;
			Parameters = action.Parameters;
			Values = new Dictionary<ParameterInfo, object>(Parameters.Count);
			var lookup = new Dictionary<string, CliParameter>(StringComparer.OrdinalIgnoreCase);
			foreach (var parameter in action.Parameters)
			{
				foreach (var match in parameter.Matches)
				{
					// Add throws if two parameters share a match name, compared
					// case-insensitively, so duplicate aliases fail here.
					lookup.Add(match, parameter);
				}
			}
			ParameterLookup = lookup;
		}

		public bool TryProvideNamed(string name, string val)
		{
			if (!ParameterLookup.TryGetValue(name, out var parameter))
			{
				return false;
			}
			// A false from TryProvide is reported as the parameter already holding a value.
			if (!parameter.TryProvide(val, Values))
			{
				throw new CliParseException($"Parameter '{name}' already provided; new value '{val}', prior value '{parameter.ValueFrom(Values)}'");
			}
			return true;
		}

		public bool TryProvidePositional(string arg)
		{
			foreach (var parameter in Parameters)
			{
				// The argument goes to the first parameter, in declaration order, whose TryProvide
				// accepts it. Parameters already filled, for example by name, refuse it and are
				// passed over.
				if (parameter.TryProvide(arg, Values))
				{
					return true;
				}
			}
			throw new CliParseException($"Argument '{arg}' could not be interpreted as a positional parameter; all parameters were already provided.");
		}

		public void Validate()
		{
			foreach (var parameter in Parameters)
			{
				parameter.VerifyProvided(Action.Name, Values);
			}
		}

		public object GetValue(int index)
		{
			return Parameters[index].ValueFrom(Values);
		}

		/// <summary>
		/// Returns false only for an unknown name; a known but unprovided parameter yields whatever
		/// ValueFrom returns.
		/// </summary>
		public bool TryGetNamed(string property, out object value)
		{
			value = null;
			if (!ParameterLookup.TryGetValue(property, out var parameter))
			{
				return false;
			}
			value = parameter.ValueFrom(Values);
			return true;
		}

		public object[] ToArray()
		{
			return Parameters.Select(p => p.ValueFrom(Values)).ToArray();
		}
	}
}
