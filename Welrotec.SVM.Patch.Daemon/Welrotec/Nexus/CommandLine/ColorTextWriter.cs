/*
 * Wraps a TextWriter with optional console coloring. Colors apply only when the writer is the very
 * object Console.Out or Console.Error, since color is changed through Console's global foreground
 * and background settings. Every other writer gets plain text. Each colored write saves the
 * current colors, writes, then puts them back.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Welrotec.Nexus.CommandLine
{
	sealed class ColorTextWriter
	{
		private readonly TextWriter Writer;
		private readonly bool Colorize;

		public ColorTextWriter(TextWriter writer)
		{
			Writer = writer;
			// Reference comparison: a writer that merely wraps a console stream is not matched and
			// gets no color.
			Colorize = writer == Console.Out || writer == Console.Error;
		}

		public void Write<T>(T item)
		{
			Writer.Write(item);
		}

		public void WriteLine()
		{
			Writer.WriteLine();
		}

		public void WriteLine<T>(T item)
		{
			Writer.WriteLine(item);
		}

		public void Write<T>(ConsoleColor color, T item)
		{
			if (Colorize)
			{
				var console = Console.ForegroundColor;
				Console.ForegroundColor = color;
				Writer.Write(item);
				Console.ForegroundColor = console;
			}
			else
			{
				Writer.Write(item);
			}
		}

		public void Write<T>(ConsoleColor fore, ConsoleColor back, T item)
		{
			if (Colorize)
			{
				var console = Console.ForegroundColor;
				var colorback = Console.BackgroundColor;
				Console.ForegroundColor = fore;
				Console.BackgroundColor = back;
				Writer.Write(item);
				Console.ForegroundColor = console;
				Console.BackgroundColor = colorback;
			}
			else
			{
				Writer.Write(item);
			}
		}

		public void WriteLine<T>(ConsoleColor color, T item)
		{
			if (Colorize)
			{
				var console = Console.ForegroundColor;
				Console.ForegroundColor = color;
				Writer.WriteLine(item);
				Console.ForegroundColor = console;
			}
			else
			{
				Writer.WriteLine(item);
			}
		}

		public void WriteLine<T>(ConsoleColor fore, ConsoleColor back, T item)
		{
			if (Colorize)
			{
				// The newline is written after Write has restored the original colors.
				Write(fore, back, item);
				Writer.WriteLine();
			}
			else
			{
				Writer.WriteLine(item);
			}
		}

		public void WriteJoined(string separator, ConsoleColor color, IEnumerable<string> items)
		{
			if (Colorize)
			{
				// comma marks that an item was already written, so the separator appears only
				// between items and is never colored.
				var comma = false;
				foreach (var item in items)
				{
					if (comma)
					{
						Writer.Write(separator);
					}
					else
					{
						comma = true;
					}
					Write(color, item);
				}
			}
			else
			{
				// Without color the text matches the colored path: items "a", "b" with ", " give
				// "a, b".
				Writer.Write(string.Join(separator, items));
			}
		}
	}
}
