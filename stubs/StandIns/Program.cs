// The person's start program for the stand-ins: starts the SVM server stand-in, prints its URL and writes the daemon's
// registry values under HKLM\Software\Welrotec\SVMPatch that point at it, as the configuration UI would.
// mono StandIns.exe [--dist WSUS|Intune|WS1] [--queue tasks.json]...; then start the daemon with the same MONO_REGISTRY_PATH.
using System;
using System.IO;
using Microsoft.Win32;
using Svm;

static class Program
{
	static int Main(string[] args)
	{
		var dist = "WSUS";
		using (var svm = new SvmServer { Log = Console.Out })
		{
			for (var i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--dist") dist = args[i + 1];
				else if (args[i] == "--queue") svm.QueueTasks(File.ReadAllText(args[i + 1]));
				else { Console.Error.WriteLine("usage: StandIns.exe [--dist WSUS|Intune|WS1] [--queue tasks.json]..."); return 2; }
			}
			var account = Guid.NewGuid().ToString("N");
			svm.AddAccountToken(account);
			Console.WriteLine("SVM server stand-in: " + svm.Url);

			using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Welrotec\SVMPatch"))
			{
				key.SetValue("SvmServer", svm.Url.ToString());
				key.SetValue("AccountAuthToken", account);
				key.SetValue("SvmToken", "standin"); // the uid of the SVM URLs; the daemon logs in again on 401 only when it is set
				foreach (var stale in new[] { "RefreshToken", "TempToken", "SvmPollPeriodOverride", "SvmPollOverrideReason" })
					key.DeleteValue(stale, false);
				key.SetValue("SvmPollPeriod", "00:00:10");
				key.SetValue("DistributionSystem", dist);
				key.SetValue("WsusServer", "http://wsus-standin:8530/"); // the WSUS stand-in lives inside the daemon, by server name
			}
			Console.WriteLine($"Registry written (MONO_REGISTRY_PATH={Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "unset: /etc/mono/registry"}), DistributionSystem={dist}");
			Console.WriteLine("Type a task JSON file to queue it; an empty line or Ctrl-C stops.");
			string line;
			while (!string.IsNullOrEmpty(line = Console.ReadLine()))
			{
				try { svm.QueueTasks(File.ReadAllText(line.Trim())); }
				catch (Exception ex) { Console.WriteLine(ex.Message); }
			}
		}
		return 0;
	}
}
