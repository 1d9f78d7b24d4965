// The person's start program for the stand-ins: starts the SVM server stand-in (and, for --dist WS1, the Workspace ONE
// stand-in; for --dist Intune, the Azure AD/Graph/blob stand-in), prints their URLs and writes the daemon's registry
// values under HKLM\Software\Welrotec\SVMPatch that point at them, as the configuration UI would. For the WSUS stand-in
// server wsus-standin (its state file is shared by every process) it does what a WSUS administrator and the client
// computers do: --wsus-group adds a target group below All Computers, --wsus-computer a computer that reports to it.
// mono StandIns.exe [--dist WSUS|Intune|WS1] [--queue tasks.json]... [--wsus-group NAME]... [--wsus-computer FQDN[=GROUP]]...;
// then start the daemon with the same MONO_REGISTRY_PATH and WSUS_STANDIN_ROOT.
using System;
using System.IO;
using System.Linq;
using Microsoft.UpdateServices.Administration;
using Microsoft.Win32;
using Stubs.Cloud;
using Svm;
using Ws1;

static class Program
{
	static int Main(string[] args)
	{
		var dist = "WSUS";
		var wsus = (UpdateServer)AdminProxy.GetUpdateServer("wsus-standin", false);
		IComputerTargetGroup WsusGroup(string name) => wsus.GetComputerTargetGroups().Cast<IComputerTargetGroup>().FirstOrDefault(g => g.Name == name)
			?? wsus.CreateComputerTargetGroup(name);
		using (var svm = new SvmServer { Log = Console.Out })
		using (var ws1 = new Ws1Server("standin-tenant"))
		using (var cloud = new CloudStandIn())
		using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Welrotec\SVMPatch"))
		{
			for (var i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--dist") dist = args[i + 1];
				else if (args[i] == "--queue") svm.QueueTasks(File.ReadAllText(args[i + 1]));
				else if (args[i] == "--wsus-group") WsusGroup(args[i + 1]);
				else if (args[i] == "--wsus-computer")
				{
					var computer = args[i + 1].Split(new[] { '=' }, 2);
					if (!wsus.GetComputerTargets(new ComputerTargetScope()).Cast<IComputerTarget>().Any(c => c.FullDomainName.Equals(computer[0], StringComparison.OrdinalIgnoreCase)))
						wsus.AddComputerTarget(computer[0], "127.0.0.1", computer.Skip(1).Select(WsusGroup).ToArray()); // the client computers report from this machine
				}
				else { Console.Error.WriteLine("usage: StandIns.exe [--dist WSUS|Intune|WS1] [--queue tasks.json]... [--wsus-group NAME]... [--wsus-computer FQDN[=GROUP]]..."); return 2; }
			}
			var account = Guid.NewGuid().ToString("N");
			svm.AddAccountToken(account);
			Console.WriteLine("SVM server stand-in: " + svm.Url + " (account token " + account + ")");
			key.SetValue("SvmServer", svm.Url.ToString());
			key.SetValue("AccountAuthToken", account);
			key.SetValue("SvmToken", "standin"); // the uid of the SVM URLs; the daemon logs in again on 401 only when it is set
			foreach (var stale in new[] { "RefreshToken", "TempToken", "SvmPollPeriodOverride", "SvmPollOverrideReason" })
				key.DeleteValue(stale, false);
			key.SetValue("SvmPollPeriod", "00:00:10");
			key.SetValue("DistributionSystem", dist);
			key.SetValue("WsusServer", "http://wsus-standin:8530/"); // the WSUS stand-in, found by server name in its state files
			Console.WriteLine($"WSUS stand-in: wsus-standin, server id {wsus.GetConfiguration().ServerId}, groups: " +
				string.Join(", ", wsus.GetComputerTargetGroups().Cast<IComputerTargetGroup>().Select(g => $"{g.Name} {g.Id} ({g.GetComputerTargets().Count} computers)")));

			if (dist.Equals("WS1", StringComparison.OrdinalIgnoreCase))
			{
				ws1.AddAccount("svmpatch", "ws1-password");
				var group = ws1.AddOrganizationGroup("SVM Patch", "svmpatch");
				Console.WriteLine("Workspace ONE stand-in: " + ws1.Start());
				key.SetValue("Ws1Server", ws1.Url.ToString());
				key.SetValue("Ws1AuthType", "Basic");
				key.SetValue("Ws1UserName", "svmpatch");
				key.SetValue("Ws1Password", "ws1-password");
				key.SetValue("Ws1TenantId", ws1.TenantCode);
				key.SetValue("Ws1OrgGroupId", group.ToString());
			}
			else if (dist.Equals("Intune", StringComparison.OrdinalIgnoreCase))
			{
				var tenant = Guid.NewGuid().ToString();
				var client = Guid.NewGuid().ToString();
				cloud.RegisterApplication(tenant, client, "intune-secret");
				var group = cloud.AddGroup("SVM Patch Devices");
				cloud.Start();
				Console.WriteLine($"Azure AD/Graph/blob stand-in: proxy {cloud.ProxyUrl}; start the daemon with https_proxy={cloud.ProxyUrl} no_proxy=127.0.0.1,localhost");
				key.SetValue("ClientId", client);
				key.SetValue("TenantId", tenant);
				key.SetValue("ClientSecret", "intune-secret");
				key.SetValue("AppCategory", "SVM Patches");
				key.SetValue("IntuneObjectId", group);
			}
			key.Flush(); // Mono saves the values only some seconds later: a daemon started at once would read none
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
