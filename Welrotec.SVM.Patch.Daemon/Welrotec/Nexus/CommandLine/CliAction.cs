using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Welrotec.Nexus.CommandLine
{
	/// <summary> A [Verb] method and the parameters it takes from the command line </summary>
	sealed class CliAction
	{
		public readonly MethodInfo Method;
		public readonly VerbAttribute Verb;

		public CliAction(MethodInfo method, VerbAttribute verb)
		{
			Method = method;
			Verb = verb;
			Parameters = method.GetParameters().Select(p => new CliParameter(p)).ToList();
		}

		/// <summary>
		/// The display name prefers the long flag, then the short flag, then the method name.
		/// </summary>
		public string Name => Verb.LongFlag ?? Verb.ShortFlag ?? Method.Name;

		public IReadOnlyList<CliParameter> Parameters { get; }

		/// <summary>
		/// The method name matches only when the verb declares no flags.
		/// </summary>
		public IEnumerable<string> Matches => CliParameter.Flags(Verb.ShortFlag, Verb.LongFlag, Method.Name);

		public bool Documented => Method.GetCustomAttribute<UndocumentedAttribute>() == null;
	}
}
