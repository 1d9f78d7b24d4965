/*
 * Routes the daemon's own EventSource events to one configured output: ETW, the Windows event log,
 * Trace, a colored text writer, a size-capped log file, or an in-memory list for tests. The base
 * class turns on events only for sources whose name starts with the daemon prefix. It drops events
 * that are disabled or too verbose, formats the message from its template and payload, and passes
 * the text to the subclass's WriteCore. Get reads the log method flags and the level from
 * IDaemonConfig. The file listener comes from the service provider, so Get returns the same cached
 * instance that other code toggles through Enabled.
 */
using Welrotec.Nexus.CommandLine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
#nullable enable
namespace Welrotec.SVM.Patch.Daemon
{
    abstract class ConfiguredEventListener : EventListener
    {
        /// <summary>
        /// Checked on every event before any formatting, so toggling it mutes or resumes output
        /// without unsubscribing from any source.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Threshold used both when enabling sources and when filtering each event in
        /// OnEventWritten.
        /// </summary>
        EventLevel EventLevel;

        protected ConfiguredEventListener(EventLevel level)
        {
            EventLevel = level;
        }

        /// <summary>
        /// First letter of the level name: Warning gives 'W' and LogAlways gives 'L'. It is used as
        /// the short level tag in each output line.
        /// </summary>
        protected char Level(EventWrittenEventArgs eventData) => eventData.Level.ToString()[0];

        public static ConfiguredEventListener? Get(IServiceProvider services)
        {
            var daemonConfig = services.GetService<IDaemonConfig>();
            var eventLevel = daemonConfig.LogLevel;
            // When several flags are set, each later check replaces the earlier listener, so File
            // wins over Trace, Trace over EventLog and EventLog over ETW. With no matching flag
            // and no debugger attached, the result stays null.
            ConfiguredEventListener? listener = null;
            var logMethod = daemonConfig.LogMethod;
            if (logMethod.HasFlag(DaemonLogMethod.ETW))
            {
                listener = new EtwEventListener(eventLevel);
            }
            if (logMethod.HasFlag(DaemonLogMethod.EventLog))
            {
                listener = new EventLogListener(eventLevel);
            }
            // An attached debugger selects Trace output even when the flag is absent, unless File
            // is also set below.
            if (logMethod.HasFlag(DaemonLogMethod.Trace) || Debugger.IsAttached)
            {
                listener = new TraceEventListener(eventLevel);
            }
            if (logMethod.HasFlag(DaemonLogMethod.File))
            {
                listener = services.GetService<FileEventListener>();
            }
            return listener;
        }

        #region EventListener

        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            // Prefix match, so every daemon source whose name begins this way is enabled at the
            // configured level; all other sources are ignored.
            if (eventSource.Name.StartsWith("Welrotec-SVM-Patch-Daemon"))
            {
                EnableEvents(eventSource, EventLevel);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            if (!Enabled) return;
            // LogAlways (0) lets every level through. Otherwise an event is dropped when its level
            // number is higher, that is, more verbose. Example: a Warning (3) threshold drops
            // Informational (4) and keeps Error (2).
            if (EventLevel != EventLevel.LogAlways && EventLevel < eventData.Level) return;

            string msg;
            if (eventData.Message != null)
            {
                // The message is used as a composite format string, so template "{0} files" with
                // payload [3] gives "3 files".
                msg = string.Format(eventData.Message, eventData.Payload?.ToArray());
            }
            else
            {
                // Without a template the payload values are listed in parentheses, so payload
                // ["a", 5] gives "(a, 5)".
                msg = "(" + string.Join(", ", eventData.Payload?.Select(o => o.ToString())) + ")";
            }

            WriteCore(eventData, msg);
        }

        protected abstract void WriteCore(EventWrittenEventArgs eventData, string message);

        #endregion
    }

    sealed class EtwEventListener : ConfiguredEventListener
    {
        public EtwEventListener(EventLevel level) : base(level) { }

        protected override void WriteCore(EventWrittenEventArgs eventData, string message)
        {
        }
    }

    sealed class EventLogListener : ConfiguredEventListener
    {
        readonly EventLog? Log;

        public EventLogListener(EventLevel level) : base(level)
        {
            // The privileged registration is attempted only when the log or the source is missing,
            // so machines that already have both skip it.
            if (!EventLog.Exists("Welrotec SVM Patch") || !EventLog.SourceExists("Welrotec SVM Patch Daemon"))
            {
                // Will throw exception if no admin rights
                EventLog.CreateEventSource("Welrotec SVM Patch Daemon", "Welrotec SVM Patch");
            }
            Log = new EventLog("Welrotec SVM Patch") { Source = "Welrotec SVM Patch Daemon" };
        }

        protected override void WriteCore(EventWrittenEventArgs eventData, string message)
        {
            if (Log != null)
            {
                var severity = eventData.Level switch
                {
                    EventLevel.Critical => EventLogEntryType.Error,
                    EventLevel.Error => EventLogEntryType.Error,
                    EventLevel.Warning => EventLogEntryType.Warning,
                    _ => EventLogEntryType.Information, // informational, verbose, log always
                };
                // The EventSource event id becomes the event id of the log entry.
                Log.WriteEntry(message, severity, eventData.EventId);
            }
        }
    }

    sealed class TraceEventListener : ConfiguredEventListener
    {
        public TraceEventListener(EventLevel level) : base(level) { }

        protected override void WriteCore(EventWrittenEventArgs eventData, string message)
        {
            // One line per event, such as "[14:05:09|W] Welrotec-SVM-Patch-Daemon 12: message",
            // with the time in UTC.
            Trace.WriteLine($"[{DateTimeOffset.UtcNow:HH:mm:ss}|{Level(eventData)}] {eventData.EventSource.Name} {eventData.EventId}: {message}");
        }
    }

    sealed class WriterEventListener : ConfiguredEventListener
    {
        readonly ColorTextWriter Writer;

        public WriterEventListener(EventLevel level, TextWriter writer) : base(level)
        {
            Writer = new ColorTextWriter(writer);
        }

        protected override void WriteCore(EventWrittenEventArgs eventData, string message)
        {
            var levelColor = eventData.Level switch
            {
                EventLevel.Critical => ConsoleColor.DarkMagenta,
                EventLevel.Error => ConsoleColor.DarkRed,
                EventLevel.Warning => ConsoleColor.DarkYellow,
                EventLevel.Verbose => ConsoleColor.DarkGray,
                _ => ConsoleColor.DarkCyan,
            };
            // Only the bracketed time and level tag are colored, using the level-specific color
            // and gray; the message follows as plain text.
            Writer.Write(levelColor, ConsoleColor.Gray, $"[{DateTimeOffset.UtcNow:HH:mm:ss}|{Level(eventData)}]");
            Writer.WriteLine(" " + message);
        }
    }

    /// <summary>
    /// Writes log messages to a text file on disk.
    /// </summary>
    sealed class FileEventListener : ConfiguredEventListener
    {
        readonly string LogFile;
        readonly int LogMaxKB;
        readonly string BackupSuffix;
        readonly object FileMutex = new object();

        public FileEventListener(EventLevel level, string logFile, int logMaxKB, string backupSuffix) : base(level)
        {
            // A blank path falls back to the default log file, which then goes through the same
            // token expansion.
            if (string.IsNullOrWhiteSpace(logFile))
            {
                logFile = DaemonConsts.DefaultLogFile;
            }
            // replace <detokenize> logFile paths
            if (logFile.StartsWith("<"))
            {
                // Each path segment of the form <Name>, where Name parses as an
                // Environment.SpecialFolder, is replaced by that folder's path. For example,
                // "<CommonApplicationData>\Logs\d.log" becomes that folder followed by Logs\d.log.
                // All other segments are kept as they are.
                var tokens = logFile.Split('/', '\\');
                for (int i = 0; i < tokens.Length; i++)
                {
                    var token = tokens[i];
                    if (token[0] == '<' && token[token.Length - 1] == '>' && Enum.TryParse<Environment.SpecialFolder>(token.Substring(1, token.Length - 2), out var sf))
                    {
                        tokens[i] = Environment.GetFolderPath(sf);
                    }
                }
                // Path.Combine rejoins the expanded segments with the platform separator.
                logFile = Path.Combine(tokens);
            }
            // create directory so that we can write to the log file without exceptions
            Directory.CreateDirectory(Path.GetDirectoryName(logFile));

            LogFile = logFile;
            LogMaxKB = logMaxKB;
            BackupSuffix = backupSuffix;
        }

        public static FileEventListener Create(IServiceProvider services)
        {
            var config = services.GetService<IDaemonConfig>();
            return new FileEventListener(config.LogLevel, config.LogFile, config.LogMaxKB, config.LogBackup);
        }

        protected override void WriteCore(EventWrittenEventArgs eventData, string message)
        {
            try
            {
                lock (FileMutex) // a mutex helps prevent multithreaded WriteCore calls from overlapping
                {
                    // if the log file has exceeded its maximum size then delete it (or back it up)
                    if (LogMaxKB > 0 && File.Exists(LogFile) && new FileInfo(LogFile).Length / 1024 > LogMaxKB)
                    {
                        // Rotation happens before the append, so the new line lands in a fresh
                        // file. Integer division means the file must pass the limit by a whole
                        // kilobyte: with LogMaxKB 1024, a 1,049,599-byte file (1024 KB) is kept
                        // and a 1,049,600-byte file (1025 KB) is rotated. A LogMaxKB of zero or
                        // less disables rotation.
                        if (string.IsNullOrWhiteSpace(BackupSuffix))
                        {
                            File.Delete(LogFile);
                        }
                        else
                        {
                            // The backup name is the base name, then the local time formatted with
                            // BackupSuffix as a format string, then the original extension, in the
                            // same directory. File.Move throws IOException if that name already
                            // exists, and only access errors are caught below.
                            var backup = Path.GetFileNameWithoutExtension(LogFile) + DateTimeOffset.Now.ToLocalTime().ToString(BackupSuffix) + Path.GetExtension(LogFile);
                            File.Move(LogFile, Path.Combine(Path.GetDirectoryName(LogFile), backup));
                        }
                    }
                    // The timestamp is DateTime.UtcNow in its default string form under the
                    // current culture.
                    File.AppendAllLines(LogFile, new[] { $"[{DateTime.UtcNow}|{Level(eventData)}] {message}" });
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access failures are reported to Trace instead of the file; any other exception
                // leaves this method.
                Trace.WriteLine("Cannot write to file: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Event listener to use during tests.
    /// </summary>
    sealed class MemoryEventListener : ConfiguredEventListener
    {
        public List<string> Messages = new List<string>();

        /// <summary>
        /// The default LogAlways threshold lets events of every level reach Messages.
        /// </summary>
        public MemoryEventListener() : this(EventLevel.LogAlways) { }
        public MemoryEventListener(EventLevel level) : base(level) { }

        protected override void WriteCore(EventWrittenEventArgs eventData, string message)
        {
            Messages.Add(message);
        }
    }
}
