using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.UpdateServices.Administration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Svm;
using Welrotec.SVM.Patch.Daemon;
using Xunit;

// The daemon keeps process-wide state (the cache and signing roots are statics, Mono's registry emulation is not
// thread-safe), so no other test collection may run beside the daemon's.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welrotec.Tests.Daemon
{
    [CollectionDefinition("Daemon")]
    public class DaemonCollection : ICollectionFixture<DaemonFixture> { }

    /// <summary>
    /// One daemon service, started as mono-service starts it (OnStart), against the SVM stand-in, the WSUS stand-in
    /// "wsus-test" and a local file server; registry, WSUS state, cache and signing folders in a temporary folder.
    /// The poll period is a day, so the service polls once at start and then whenever a test sends PollTasksNow.
    /// </summary>
    public sealed class DaemonFixture : IDisposable
    {
        public const string WsusName = "wsus-test";
        public const string AccountToken = "account-token";
        public readonly string Root = Path.Combine(Path.GetTempPath(), "daemon-tests-" + Guid.NewGuid().ToString("N"));
        public readonly SvmServer Svm = new SvmServer();
        public readonly FileServer Files;
        internal readonly TestService Service = new TestService();

        public DaemonFixture()
        {
            // Both variables must be set before anything reads the registry or the WSUS state.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable(AdminProxy.RootVariable, Path.Combine(Root, "wsus"));
            Files = new FileServer(Path.Combine(Root, "www"));
            Svm.AddAccountToken(AccountToken);
            var config = Config();
            var services = new TestServices(config);
            // The instance is not kept. CacheDir below names the same folder for the tests.
            new TestCache(services, Path.Combine(Root, "cache"));
            // Tests read SvmSignDir to find the Signed folder, so it must match the signer's
            // folder.
            DaemonConsts.SvmSignDir = Path.Combine(Root, "sign");
            new ExternalFileSigner(services, DaemonConsts.SvmSignDir);
            // The config is saved before Start so that OnStart loads these values.
            config.Save();
            Service.Start();
            // Once the result of this task arrives, the start-up poll has finished and each test
            // begins with the loop idle.
            RunTask("get_groups", null); // the start-up poll is over
        }

        public UpdateServer Wsus => (UpdateServer)AdminProxy.GetUpdateServer(WsusName, false);

        public string CacheDir => Path.Combine(Root, "cache");

        internal DaemonConfig Config() => new DaemonConfig
        {
            SvmApiUri = Svm.Url,
            AccountToken = AccountToken,
            SvmToken = "svm-user",
            WsusServerUri = new Uri("http://" + WsusName + ":8530/"),
            SvmPollPeriod = DaemonConsts.SvmMaxPeriod,
            LogFile = Path.Combine(Root, "log", "svmpatch.log"),
        };

        public static string NewTask(string type, object data, out string id)
        {
            id = Guid.NewGuid().ToString("N");
            return JsonConvert.SerializeObject(new { task_id = id, task_type = type, data });
        }

        /// <summary> Queues the tasks and polls until the SVM stand-in holds a result for the last one </summary>
        public JObject Run(params string[] tasks)
        {
            foreach (var task in tasks)
                Svm.QueueTasks(task);
            // All tasks are queued before a single poll. Only the last one is awaited; earlier
            // results can be read with a zero timeout.
            return WaitFor((string)JObject.Parse(tasks[tasks.Length - 1])["task_id"]);
        }

        public JObject RunTask(string type, object data) => Run(NewTask(type, data, out _));

        public JObject WaitFor(string taskId)
        {
            // This gives at most 60 rounds of a poll plus a 2 s wait, about two minutes before the
            // timeout.
            for (int i = 0; i < 60; i++)
            {
                Service.Command(DaemonService.CustomCommand.PollTasksNow);
                var result = Svm.WaitForResult(taskId, TimeSpan.FromSeconds(2));
                if (result != null)
                    return result;
            }
            throw new TimeoutException("No result for task " + taskId);
        }

        public static string Exec(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            // Both streams go into the failure message so a failing tool shows its own output.
            Assert.True(p.ExitCode == 0, file + " " + args + ": " + output);
            return output;
        }

        public void Dispose()
        {
            Service.Halt();
            Thread.Sleep(2000); // the stopped service's last poll still saves its config: let it end before the SVM stand-in goes
            Svm.Dispose();
            Files.Dispose();
            foreach (var dir in Directory.GetDirectories(Root))
                if (Path.GetFileName(dir) != "registry") // Mono's registry stays where the process first found it
                    Directory.Delete(dir, true);
        }
    }

    internal class TestService : DaemonService
    {
        /// <summary>
        /// These expose the protected ServiceBase handlers. The custom command travels as the
        /// enum's int value, as the service control manager sends it.
        /// </summary>
        public void Start() => OnStart(new string[0]);
        public void Command(CustomCommand command) => OnCustomCommand((int)command);
        public void Halt() => OnStop();
    }

    internal class TestServices : ServiceProvider
    {
        public TestServices(IDaemonConfig config)
        {
            Register(CancellationToken.None);
            Register<IDaemonConfig>(config);
            Register<HttpMessageHandler>(new HttpClientHandler());
        }
    }

    internal class TestCache : DaemonFileCache
    {
        public TestCache(IServiceProvider services, string root) : base(services, root) { }
    }

    /// <summary> Serves the files of a folder on local HTTP, as the SVM server's package downloads </summary>
    public sealed class FileServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly string _dir;
        public readonly Uri Url;

        public FileServer(string dir)
        {
            _dir = dir;
            Directory.CreateDirectory(dir);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            _listener.Prefixes.Add(Url.ToString());
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary> A new file with random content; its URL and sha1 </summary>
        public (Uri Url, string Sha1) Add(string name)
        {
            var content = new byte[4096];
            new Random().NextBytes(content);
            // Each file gets a folder of its own, so one name can be added many times with
            // distinct URLs and contents.
            var folder = Path.Combine(_dir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, name), content);
            using (var sha1 = SHA1.Create())
                return (new Uri(Url, Path.GetFileName(folder) + "/" + name), BitConverter.ToString(sha1.ComputeHash(content)).Replace("-", ""));
        }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                // The URL path maps under the folder. A missing file gets a 404, so a download
                // failure can be produced.
                var path = Path.Combine(_dir, ctx.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                    ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
