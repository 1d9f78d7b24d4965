/*
 * Parses the command line with CliInvoker, which maps verbs and named or positional arguments onto
 * this instance's attributed members and calls the chosen method. Execute stores the writer before
 * dispatching, and every verb prints to it. Each verb builds its own DaemonServiceProvider with no
 * cancellation, applies the --wsus override, and disposes the provider when it finishes. Run
 * replays tasks from a file with an offline SVM API swapped into the provider. The other verbs log
 * in, write the configuration, or query WSUS, and print what they get.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.Tracing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Welrotec.Nexus.CommandLine;

namespace Welrotec.SVM.Patch.Daemon
{
    /// <summary> The daemon's command line: the parts of the daemon only a person starts </summary>
    class DaemonCli
    {
        /// <summary>
        /// Set by Execute before any verb runs; every verb writes its output here.
        /// </summary>
        TextWriter Output;

        /// <summary>
        /// Null unless given on the command line; handed to each provider as OverrideWsusUri.
        /// </summary>
        [Named("w", "wsus")]
        [Description("WSUS server to use instead of the configured one (e.g. http://wsus:8530); offline://name works without one")]
        public Uri WsusUri { get; set; }

        public void Execute(TextWriter output, string[] args)
        {
            Output = output;
            // Output has to be assigned first because the verb invoked here reads it.
            CliInvoker<DaemonCli>.Parse(args).Execute(this, output);
        }

        DaemonServiceProvider Start()
        {
            // With CancellationToken.None the between-task cancellation check in ExecuteTasks
            // never throws.
            return new DaemonServiceProvider(CancellationToken.None) { OverrideWsusUri = WsusUri };
        }

        [Verb("r", "run")]
        [Description("Runs the tasks of a JSON file (the shape of the SVM check-in reply) once; results are logged, not sent")]
        async Task Run([Positional] string tasksFile)
        {
            using var services = Start();
            // A listener at Verbose level that writes to Output and stays alive for the whole run.
            using var log = new WriterEventListener(EventLevel.Verbose, Output);
            var svm = new OfflineSvmApi(tasksFile);
            var tasks = await svm.GetTasksAsync();
            // Override puts the offline API in place of the server's, so task results are recorded
            // there instead of being posted.
            await DaemonWorkItem.ExecuteTasks(tasks, services.Override<ISvmApi>(svm));
            Output.WriteLine($"Ran {tasks.Tasks.Count} task(s) from {tasksFile}");
        }

        [Verb("l", "login")]
        [Description("Logs in to the SVM server with an account token, stores the daemon's tokens and prints its id")]
        async Task Login([Positional] string accountToken)
        {
            using var services = Start();
            // The cast reaches AuthenticateAsync on the concrete SvmApi; if the provider returned
            // another ISvmApi, the cast would throw InvalidCastException.
            var auth = await ((SvmApi)services.GetService<ISvmApi>()).AuthenticateAsync(accountToken);
            Output.WriteLine(auth.DaemonId);
        }

        [Verb("i", "init")]
        [Description("Writes the configuration with its defaults and prints its values")]
        void Init()
        {
            using var services = Start();
            DaemonConfig.Init(services);
            // Loads again after Init so the printed values are the stored ones. false leaves unset
            // values out, and true names each value by its subkey\value path.
            RegSerializer.LogValues(DaemonConfig.Load(services), (name, value) => Output.WriteLine($"{name} = {value}"), false, true);
        }

        [Verb("c", "computers")]
        [Description("Prints the WSUS target computers as JSON")]
        void Computers()
        {
            using var services = Start();
            Output.WriteLine(JsonConvert.SerializeObject(services.GetService<IWsusApi>().GetTargetComputers(), Formatting.Indented));
        }

        [Verb("u", "update-states")]
        [Description("Prints the update installation states of each WSUS target computer as JSON")]
        void UpdateStates()
        {
            using var services = Start();
            Output.WriteLine(JsonConvert.SerializeObject(services.GetService<IWsusApi>().GetUpdateInstallationStatesByComputer(), Formatting.Indented));
        }

        [Verb("x", "export")]
        [Description("Exports a WSUS package's metadata to a file or folder and prints the file written")]
        void Export([Positional] Guid updateId, [Positional] int revision, [Positional] string fileOrDirectory)
        {
            using var services = Start();
            Output.WriteLine(services.GetService<IWsusApi>().ExportPackageMetadata(updateId, revision, fileOrDirectory));
        }
    }
}
