using System;

namespace Welrotec.Nexus.CommandLine
{
	/// <summary> Arguments that do not fit the actions of a type; the message is meant for the user </summary>
	public sealed class CliParseException : Exception
	{
		/// <summary>
		/// Thrown for unknown flags, missing or malformed values and missing required values.
		/// </summary>
		public CliParseException(string message) : base(message)
		{
		}
	}
}
