using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.UpdateServices.Administration;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Welrotec.SVM.Patch.Daemon;
using Xunit;

namespace Welrotec.Tests.Cli
{
	public class DaemonCliTests
	{
		static readonly string Temp = Path.Combine(Path.GetTempPath(), "cli-" + Guid.NewGuid().ToString("N"));

		static DaemonCliTests()
		{
			// An existing MONO_REGISTRY_PATH is kept; otherwise the registry lives under Temp, so
			// Settings writes go there.
			if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
			{
				Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Temp, "registry"));
			}
			DaemonFileCache.CacheRoot = Path.Combine(Temp, "cache");
			// This is set as a process variable, so child processes started by Run inherit it and
			// open the same WSUS data.
			Environment.SetEnvironmentVariable(AdminProxy.RootVariable, Path.Combine(Temp, "wsus"));
		}

		static string Cli(params string[] args)
		{
			var output = new StringWriter();
			new DaemonCli().Execute(output, args);
			return output.ToString();
		}

		/// <summary>
		/// CreateSubKey opens the key or creates it, so each test finds it whatever ran before.
		/// </summary>
		static RegistryKey Settings => Registry.LocalMachine.CreateSubKey(@"Software\Welrotec\SVMPatch");

		/// <summary> The command line in a process of its own, as a user starts it </summary>
		static string Run(string args)
		{
			var start = new ProcessStartInfo("mono", $"\"{typeof(DaemonCli).Assembly.Location}\" {args}") { UseShellExecute = false, RedirectStandardOutput = true };
			// This is passed on so the child reads the same registry values the in-process tests
			// write.
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
			using var process = Process.Start(start);
			var output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return output;
		}

		[Fact]
		public void UsageAndBadArgumentsThroughTheProgram()
		{
			var usage = Run("help");
			Assert.Contains("-r, --run <tasksFile>", usage);
			Assert.Contains("-x, --export <updateId> <revision> <fileOrDirectory>", usage);
			Assert.Contains("-w, --wsus <WsusUri>", usage);
			// The parse error arrives on standard output as one line; the exit code is not
			// checked.
			Assert.Equal("Value 'latest' for 'revision' is not a valid Int32\n", Run($"--export {Guid.NewGuid()} latest /tmp"));
		}

		[Fact]
		public void InitWritesAndPrintsTheDefaults()
		{
			// Deleting the value first shows that --init writes the default rather than finding
			// one left by an earlier test.
			Settings.DeleteValue("SvmPollPeriod", false);
			var output = Cli("--init");
			Assert.Contains(@"SVMPatch\SvmPollPeriod = 00:10:00", output);
			Assert.Contains(@"SVMPatch\DistributionSystem = ", output);
			Assert.Equal("00:10:00", Settings.GetValue("SvmPollPeriod"));
		}

		[Fact]
		public void LoginStoresTheTokensAndPrintsTheDaemonId()
		{
			using var svm = new Svm.SvmServer();
			svm.AddAccountToken("account-token");
			Settings.SetValue("SvmServer", svm.Url.ToString());
			// With no refresh token stored, the NotNull check below shows that login wrote one.
			Settings.DeleteValue("RefreshToken", false);

			// The stub treats a known account token as a first login and mints a new daemon id,
			// which the command prints.
			var daemonId = Cli("-l", "account-token").Trim();

			Assert.NotEmpty(daemonId);
			Assert.Equal(daemonId, Settings.GetValue("DaemonId"));
			Assert.NotNull(Settings.GetValue("RefreshToken"));
			Assert.NotNull(Settings.GetValue("TempToken"));
		}

		[Fact]
		public void RunPublishesTheTasksFileAndTheWsusViewsShowIt()
		{
			var wsus = (UpdateServer)AdminProxy.GetUpdateServer("wsus-cli", false);
			var computer = wsus.AddComputerTarget("pc1.cli.test", "10.0.0.1");
			var package = Path.Combine(Temp, "setup.msi");
			Directory.CreateDirectory(Temp);
			File.WriteAllBytes(package, new byte[] { 0x4d, 0x5a, 1, 2, 3 });
			using var files = Serve(package, out var url);
			var packageId = Guid.NewGuid();
			var tasks = Path.Combine(Temp, "tasks.json");
			File.WriteAllText(tasks, new JObject
			{
				["success"] = true,
				["tasks"] = new JArray(new JObject
				{
					["task_id"] = "cli-1",
					["task_type"] = "publish_package",
					["data"] = new JObject
					{
						["url"] = url,
						["filename"] = "setup.msi",
						["sha1"] = BitConverter.ToString(SHA1.Create().ComputeHash(File.ReadAllBytes(package))).Replace("-", ""),
						["package_id"] = packageId,
						["package_name"] = "CLI Test 1.0",
						["package_description"] = "published by the command line",
						["vpm_id"] = "4711",
					},
				}),
			}.ToString());

			// The command reports one task, yet no update reaches the wsus-cli server opened
			// above.
			Assert.Equal($"Ran 1 task(s) from {tasks}\n", Cli("--run", tasks, "--wsus", "offline://cli"));
			Assert.Empty(wsus.GetUpdates());

			// Naming wsus-cli as host reaches the server opened above, which then holds exactly
			// one update titled as the package.
			Cli("--run", tasks, "--wsus", "http://wsus-cli:8530");
			var update = wsus.GetUpdates().Cast<IUpdate>().Single();
			Assert.Equal("CLI Test 1.0", update.Title);

			// Marking the update installed makes pc1 the only computer listed, and makes the
			// update its only installed one in the state list read by a child process.
			computer.SetUpdateInstallationState(update.Id.UpdateId, UpdateInstallationState.Installed);
			Assert.Equal("pc1.cli.test", JArray.Parse(Cli("-c", "-w", "http://wsus-cli:8530")).Single()["full_name"]);
			var states = JArray.Parse(Run("-u -w http://wsus-cli:8530")).Single(); // another process sees the same server
			Assert.Equal(update.Id.UpdateId, (Guid)states["installed"].Single());

			// Export writes <updateId>.sdp into the given folder and prints its path.
			var exported = Cli("-x", update.Id.UpdateId.ToString(), update.Id.RevisionNumber.ToString(), Temp, "-w", "http://wsus-cli:8530").Trim();
			Assert.Equal(Path.Combine(Temp, update.Id.UpdateId + ".sdp"), exported);
			Assert.Equal("CLI Test 1.0", new SoftwareDistributionPackage(exported).Title);
		}

		/// <summary> Serves one file on a free loopback port </summary>
		static HttpListener Serve(string file, out string url)
		{
			// Every request, whatever its path, gets the whole file read afresh. The loop ends
			// when GetContext throws after the caller disposes the returned listener. The file
			// name appended to the URL is the path the task downloads.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
			probe.Stop();
			var listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					try
					{
						var context = listener.GetContext();
						var bytes = File.ReadAllBytes(file);
						context.Response.ContentLength64 = bytes.Length;
						context.Response.OutputStream.Write(bytes, 0, bytes.Length);
						context.Response.Close();
					}
					catch (Exception)
					{
						return;
					}
				}
			}) { IsBackground = true }.Start();
			url += Path.GetFileName(file);
			return listener;
		}
	}
}
