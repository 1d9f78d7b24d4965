using System.IO;
using System.Linq;

namespace Welrotec.Nexus.CommandLine
{
	/// <summary> Interface that massages executes parameter-provided CLI actions against a type </summary>
	public interface ICliInvoker<T> where T : class
	{
		/// <summary> The action the is being constructed </summary>
		string Verb { get; }

		/// <summary> Whether the provided arguments were sufficient to be a valid action; if False on Execute, the type's default CLI arguments should be used instead </summary>
		bool IsUsage { get; }

		/// <summary> Inspect a named parameter </summary>
		/// <param name="flag">The name of the parameter to inspect</param>
		/// <returns>The provided parameter value, or null when not provided</returns>
		object this[string flag] { get; }

		/// <summary> Inspect a positional parameter </summary>
		/// <param name="index">The zero-based index number of the positional parameter</param>
		/// <returns>The provided parameter value, or null when not provided</returns>
		object this[int index] { get; }

		/// <summary> Configure and Execute the type's action based on the provided parameters </summary>
		/// <remarks> Should be called when IsUsage is False </remarks>
		/// <param name="instance">An instance of the type to be executed to receive a configuration and execute</param>
		/// <param name="output">Where to direct any output from the type during execution</param>
		void Execute(T instance, TextWriter output);

		/// <summary> The numer of custom user defined flags available </summary>
		int CustomFlags { get; }
	}
}
