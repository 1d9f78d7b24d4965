using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Welrotec.Nexus.CommandLine
{
	/// <summary>
	/// Reads the [Verb] methods and [Named] properties of T and parses arguments against them:
	/// the first flag naming a verb picks the method; its parameters take the other values, by position or
	/// by flag; [Named] properties take flags with any verb. Flags are "-short" or "--long", each followed by its value.
	/// </summary>
	sealed class CliInvoker<T> : ICliInvoker<T> where T : class
	{
		const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		/// <summary>
		/// Built once per T. The binding flags include non-public instance methods but no static
		/// ones.
		/// </summary>
		static readonly IReadOnlyList<CliAction> Actions = typeof(T).GetMethods(Members)
			.Where(m => m.GetCustomAttribute<VerbAttribute>() != null)
			.Select(m => new CliAction(m, m.GetCustomAttribute<VerbAttribute>()))
			.ToList();

		static readonly IReadOnlyList<CliProperty> Properties = typeof(T).GetProperties(Members)
			.Where(p => p.GetCustomAttribute<NamedAttribute>() != null)
			.Select(p => new CliProperty(p, p.GetCustomAttribute<NamedAttribute>()))
			.ToList();

		private readonly CliAction Action;
		private readonly CliProvidedParameters Parameters;
		/// <summary>
		/// Created even without a verb, so the indexer still works in usage mode, where Parameters
		/// stays null.
		/// </summary>
		private readonly CliProvidedProperties Provided = new CliProvidedProperties(Properties);

		public static ICliInvoker<T> Parse(string[] args)
		{
			return new CliInvoker<T>(args);
		}

		private CliInvoker(string[] args)
		{
			var verbAt = Array.FindIndex(args, arg => FindAction(arg) != null);
			if (verbAt < 0)
			{
				// Without a verb nothing else is parsed or validated, and Execute prints usage.
				return;
			}
			Action = FindAction(args[verbAt]);
			Parameters = new CliProvidedParameters(Action);
			for (var i = 0; i < args.Length; i++)
			{
				if (i == verbAt)
				{
					continue;
				}
				var arg = args[i];
				var name = FlagName(arg);
				// Any argument of two or more characters starting with '-' is read as a flag, so a
				// value such as "-5" must follow its flag.
				if (name == null)
				{
					Parameters.TryProvidePositional(arg);
					continue;
				}
				// Parameter flags are checked before option flags of the same name.
				if (!Parameters.TryGetNamed(name, out _) && !Provided.TryGetNamed(name, out _))
				{
					throw new CliParseException($"Unknown flag '{arg}' for '{Action.Name}'");
				}
				// The value is always the next argument. A flag at the end, or one followed by the
				// verb, has no value.
				if (++i == args.Length || i == verbAt)
				{
					throw new CliParseException($"Flag '{arg}' needs a value");
				}
				if (!Parameters.TryProvideNamed(name, args[i]))
				{
					Provided.TryProvideNamed(name, args[i]);
				}
			}
			// Throws for any parameter without a default that got no value.
			Parameters.Validate();
		}

		private static string FlagName(string arg)
		{
			if (arg.Length < 2 || arg[0] != '-')
			{
				return null;
			}
			// Both prefixes give the same name, so "-name" and "--n" are accepted just as "--name"
			// and "-n" are.
			return arg.StartsWith("--") ? arg.Substring(2) : arg.Substring(1);
		}

		private static CliAction FindAction(string arg)
		{
			var name = FlagName(arg);
			// Verb flags match case-insensitively; the first declared match wins.
			return name == null ? null : Actions.FirstOrDefault(a => a.Matches.Contains(name, StringComparer.OrdinalIgnoreCase));
		}

		public string Verb => Action?.Name;

		public bool IsUsage => Action == null;

		/// <summary>
		/// A parameter value takes precedence over an option with the same flag. Returns null when
		/// neither was given.
		/// </summary>
		public object this[string flag]
		{
			get
			{
				if (Parameters != null && Parameters.TryGetNamed(flag, out var value))
				{
					return value;
				}
				return Provided.TryGetNamed(flag, out value) ? value : null;
			}
		}

		public object this[int index] => Parameters?.GetValue(index);

		public int CustomFlags => Action?.Verb.CustomFlags ?? 0;

		public void Execute(T instance, TextWriter output)
		{
			if (IsUsage)
			{
				PrintUsage(output);
				return;
			}
			Provided.SetProperties(instance);
			// Async verbs are waited on, so Execute returns only after they finish. Their
			// exceptions arrive wrapped in TargetInvocationException or AggregateException.
			var result = Action.Method.Invoke(instance, Parameters.ToArray());
			(result as Task)?.Wait();
		}

		/// <summary> Prints the documented verbs with their values, then the options </summary>
		public static void PrintUsage(TextWriter output)
		{
			var writer = new ColorTextWriter(output);
			writer.Write("Usage: ");
			writer.Write(ConsoleColor.Cyan, Path.GetFileName(typeof(T).Assembly.Location));
			writer.WriteLine(" VERB [VALUES] [OPTIONS]");
			writer.WriteLine();
			writer.WriteLine("Verbs:");
			foreach (var action in Actions.Where(a => a.Documented))
			{
				writer.Write("  ");
				writer.WriteJoined(", ", ConsoleColor.Cyan, Dashed(action.Matches));
				foreach (var parameter in action.Parameters.Where(p => p.Documented))
				{
					var value = $"<{parameter.Parameter.Name}>";
					if (parameter.Named != null)
					{
						value = string.Join("|", Dashed(parameter.Matches)) + " " + value;
					}
					// Parameters with a default value are shown in brackets.
					writer.Write(ConsoleColor.Yellow, parameter.Parameter.HasDefaultValue ? $" [{value}]" : " " + value);
				}
				writer.WriteLine();
				WriteDescription(writer, action.Method);
			}
			writer.WriteLine();
			writer.WriteLine("Options:");
			foreach (var property in Properties.Where(p => p.Documented))
			{
				writer.Write("  ");
				writer.WriteJoined(", ", ConsoleColor.Cyan, Dashed(property.Matches));
				writer.WriteLine(ConsoleColor.Yellow, $" <{property.Property.Name}>");
				WriteDescription(writer, property.Property);
			}
		}

		private static IEnumerable<string> Dashed(IEnumerable<string> flags)
		{
			// One-letter flags are shown with one dash and longer ones with two, although parsing
			// accepts either.
			return flags.Select(f => (f.Length == 1 ? "-" : "--") + f);
		}

		private static void WriteDescription(ColorTextWriter writer, MemberInfo member)
		{
			var description = member.GetCustomAttribute<DescriptionAttribute>()?.Description;
			if (description != null)
			{
				writer.WriteLine("      " + description);
			}
		}
	}
}
