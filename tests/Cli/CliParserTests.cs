/*
 * Exercises CliInvoker parsing against Target, whose Verb methods take Positional and Named
 * parameters and whose Named property is an option accepted before or after the verb. Run parses,
 * executes on a fresh Target and returns the string that Export built, so each converted argument
 * can be compared as text.
 */
using System;
using System.IO;
using Welrotec.Nexus.CommandLine;
using Xunit;

namespace Welrotec.Tests.Cli
{
	public class CliParserTests
	{
		class Target
		{
			public string Ran;

			[Named("w", "wsus")]
			public Uri Wsus { get; set; }

			[Verb("e", "export")]
			void Export([Positional] Guid update, [Positional] int revision, [Named("o", "out")] string path = "meta")
			{
				Ran = $"{update} {revision} {path} {Wsus}";
			}

			[Verb("s", "secret"), Undocumented]
			void Secret()
			{
			}
		}

		static string Run(params string[] args)
		{
			var target = new Target();
			CliInvoker<Target>.Parse(args).Execute(target, new StringWriter());
			return target.Ran;
		}

		[Fact]
		public void ValuesByPositionAndFlagAreConvertedToTheParameterTypes()
		{
			var id = Guid.NewGuid();
			// The option before the verb sets Wsus, and the omitted --out keeps "meta"; the Uri
			// prints with a trailing slash. In the next case no -w is given, so Wsus is null and
			// the text ends in a space.
			Assert.Equal($"{id} 7 meta offline://x/", Run("-w", "offline://x", "--export", id.ToString(), "7"));
			Assert.Equal($"{id} 7 dir ", Run("-e", "--out", "dir", id.ToString(), "7"));
			// Verb names match regardless of case, and a positional parameter may be given by its
			// name. The indexer reads by position, parameter name, short flag or property name,
			// and defaults are included.
			var invoker = CliInvoker<Target>.Parse(new[] { "--EXPORT", id.ToString(), "--revision", "3", "--wsus", "http://h:8530/" });
			Assert.False(invoker.IsUsage);
			Assert.Equal("export", invoker.Verb);
			Assert.Equal(id, invoker[0]);
			Assert.Equal(3, invoker["revision"]);
			Assert.Equal("meta", invoker["o"]);
			Assert.Equal(new Uri("http://h:8530/"), invoker["wsus"]);
		}

		[Theory]
		[InlineData("Value 'x' for 'revision' is not a valid Int32", "-e", "3f2504e0-4f89-11d3-9a0c-0305e82c3301", "x")]
		[InlineData("Parameter 'revision' already provided; new value '2', prior value '1'", "-e", "3f2504e0-4f89-11d3-9a0c-0305e82c3301", "1", "--revision", "2")]
		[InlineData("Option 'w' already provided; new value 'http://b/', prior value 'http://a/'", "-w", "http://a/", "-e", "3f2504e0-4f89-11d3-9a0c-0305e82c3301", "1", "-w", "http://b/")]
		[InlineData("'export' requires a value for 'revision'", "-e", "3f2504e0-4f89-11d3-9a0c-0305e82c3301")]
		[InlineData("Argument 'extra' could not be interpreted as a positional parameter; all parameters were already provided.", "-e", "3f2504e0-4f89-11d3-9a0c-0305e82c3301", "1", "p", "extra")]
		[InlineData("Unknown flag '--bogus' for 'export'", "-e", "--bogus", "1")]
		[InlineData("Flag '--out' needs a value", "-e", "3f2504e0-4f89-11d3-9a0c-0305e82c3301", "1", "--out")]
		public void BadArgumentsAreRefused(string message, params string[] args)
		{
			Assert.Equal(message, Assert.Throws<CliParseException>(() => Run(args)).Message);
		}

		[Fact]
		public void UsageListsDocumentedVerbsWhenNoVerbIsNamed()
		{
			// "help" names no verb, so the result is usage, and the unknown --nothing raises no
			// error.
			var invoker = CliInvoker<Target>.Parse(new[] { "help", "--nothing" });
			Assert.True(invoker.IsUsage);
			var output = new StringWriter();
			invoker.Execute(new Target(), output);
			var usage = output.ToString();
			Assert.Contains("-e, --export <update> <revision> [-o|--out <path>]", usage);
			Assert.Contains("-w, --wsus <Wsus>", usage);
			Assert.DoesNotContain("secret", usage);
		}
	}
}
