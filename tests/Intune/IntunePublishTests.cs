/*
 * Publishes packages end to end through IntunePublishClient against Cloud.StandIn, then inspects
 * the app, file, category and assignment records the server stored. Each test writes its source
 * file into a fresh temp folder and sends a publish_package task built by Task. It then finds the
 * resulting app by a display name made unique with a GUID, because all tests share one server. The
 * failure test switches shared server flags and resets them in finally, so later tests in the
 * collection see a normal server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using IntuneWinPublish.AzureStorage;
using Stubs.Cloud;
using Welrotec.IntuneWinPublish;
using Welrotec.IntuneWinPublish.PublishClient;
using Xunit;

namespace Welrotec.Tests.Intune
{
	[Collection("Cloud")]
	public class IntunePublishTests
	{
		/// <summary>
		/// Wraps the given JSON properties, passed without braces, in a publish_package task
		/// envelope.
		/// </summary>
		static string Task(string data) => "{\"task_id\":\"4711\",\"task_type\":\"publish_package\",\"data\":{" + data + "}}";

		static string Exe(string folder, byte[] content)
		{
			var path = Path.Combine(folder, "setup.exe");
			File.WriteAllBytes(path, content);
			return path;
		}

		/// <summary>
		/// writeSource gets an empty, uniquely named temp folder and returns the path of the
		/// package it wrote there, and that path's extension is what PublishPackage receives.
		/// SingleOrDefault yields null when no app with the name survived, which the rollback test
		/// relies on.
		/// </summary>
		static (PublishAppResponse response, StoredApp app) Publish(string name, string task, Func<string, string> writeSource, string category, List<string> groups)
		{
			var source = writeSource(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName);

			var response = new IntunePublishClient(Cloud.Data(category, groups)).PublishPackage(task, source, Path.GetExtension(source));

			return (response, Cloud.StandIn.Apps.Values.SingleOrDefault(a => (string)a.Json["displayName"] == name));
		}

		static JObject[] Rules(StoredApp app, string type) => app.Json["rules"].Cast<JObject>().Where(r => (string)r["@odata.type"] == "#microsoft.graph." + type).ToArray();

		/// <summary>
		/// Single throws unless there is exactly one PowerShell script rule; its scriptContent is
		/// Base64 of UTF-8 text.
		/// </summary>
		static string DetectionScript(StoredApp app) => Encoding.UTF8.GetString(Convert.FromBase64String((string)Rules(app, "win32LobAppPowerShellScriptRule").Single()["scriptContent"]));

		[Fact]
		public void PublishPackage_VpmMsi_CreatesCommittedWin32AppWithNewCategoryAndOneAssignmentPerGroup()
		{
			var name = "Vpm Msi " + Guid.NewGuid().ToString("N");
			var category = "Category " + Guid.NewGuid().ToString("N");
			var groups = new List<string> { Cloud.StandIn.AddGroup("Pilot"), Cloud.StandIn.AddGroup("Office") };

			var (response, app) = Publish(name, Task($"\"package_name\":\"{name}\",\"filename\":\"app.msi\",\"package_arguments\":\"/norestart\",\"vendor_name\":\"Vendor Inc\"," +
				"\"vpm_id\":\"vpm-9\",\"product_id\":\"55\",\"patched_version\":\"1.2.0.0\",\"minimum_version\":\"1.0.0.0\",\"architecture\":\"only64\",\"special_handlers\":[3]," +
				$"\"product_code\":\"{{6F1D5A22-0000-4000-8000-000000000001}}\",\"package_id\":\"{Guid.NewGuid()}\",\"package_paths\":[{{\"csidls\":[38],\"path_data\":\"\\\\Vendor\\\\app.exe\"}}]"),
				folder => TestMsi.Build(folder, "app.msi"), category, groups);

			Assert.True(response.Success, response.ErrorMessage);
			Assert.Equal(app.Id, response.ApplicationId);
			var json = app.Json;
			Assert.Equal("#microsoft.graph.win32LobApp", (string)json["@odata.type"]);
			Assert.Equal("msiexec /i \"app.msi\" /q /norestart", (string)json["installCommandLine"]);
			Assert.Equal("x64", (string)json["applicableArchitectures"]);
			Assert.Equal("1607", (string)json["minimumSupportedWindowsRelease"]);
			Assert.Equal("force", (string)json["installExperience"]["deviceRestartBehavior"]);
			// The product code comes from the built MSI, not from the task's product_code field,
			// which holds a different GUID.
			Assert.Equal($"msiexec /x \"{TestMsi.ProductCode}\" /q", (string)json["uninstallCommandLine"]);
			Assert.Equal($"{TestMsi.ProductCode} 1.2.3 perMachine", $"{json["msiInformation"]["productCode"]} {json["msiInformation"]["productVersion"]} {json["msiInformation"]["packageType"]}");
			Assert.Equal(new[] { "0:success", "1707:success", "3010:softReboot", "1641:hardReboot", "1618:retry" },
				json["returnCodes"].Select(c => $"{c["returnCode"]}:{c["type"]}"));
			Assert.Empty(Rules(app, "win32LobAppRegistryRule"));
			var script = DetectionScript(app);
			Assert.Contains("$ProductCodeCondition", script);
			// csidl 38 with path \Vendor\app.exe is expected to become a path under
			// $env:ProgramFiles in the detection script.
			Assert.Contains("\"$env:ProgramFiles\\Vendor\\app.exe\"", script);
			Assert.Contains("$maximum_version = \"1.2.0.0\"", script);

			var file = app.Files.Single();
			Assert.Equal("1", (string)json["committedContentVersion"]);
			Assert.Equal("commitFileSuccess", (string)file.Json["uploadState"]);
			// The small MSI fits in one block, whose id is the Base64 of BitConverter's bytes for
			// block number 0.
			Assert.Equal(new[] { Convert.ToBase64String(BitConverter.GetBytes(0)) }, file.BlockIds);
			var created = Cloud.StandIn.Categories.Single(c => (string)c["displayName"] == category);
			Assert.Equal(new[] { (string)created["id"] }, app.CategoryIds);
			// One required assignment per group, in the order the group ids were given.
			Assert.Equal(groups, app.Assignments.Select(a => (string)a["target"]["groupId"]));
			Assert.All(app.Assignments, a => Assert.Equal("required", (string)a["intent"]));
		}

		[Fact]
		public void PublishPackage_SpsExe_AddsRegistryRequirementsAndUploadsTheLargeFileInBlocksUnderTheExistingCategory_OverAnExtractFolderLeftBehind()
		{
			var name = "Sps Exe " + Guid.NewGuid().ToString("N");
			var category = "Existing " + Guid.NewGuid().ToString("N");
			var categoryId = Cloud.StandIn.AddCategory(category);
			var packageId = Guid.NewGuid();
			var setup = new byte[5 * 1024 * 1024];
			new Random(7).NextBytes(setup);

			// The category is passed upper-cased to check that it matches the existing one
			// regardless of case. An Output\Extract folder is created in the source folder
			// beforehand, which publishing must get past.
			var (response, app) = Publish(name, Task($"\"package_name\":\"{name}\",\"filename\":\"setup.exe\",\"package_arguments\":\"/S\",\"vendor_name\":\"Vendor Inc\"," +
				$"\"secunia_custom_naming\":true,\"patched_version\":\"2.0\",\"architecture\":\"both32and64\",\"package_id\":\"{packageId}\""),
				folder => { Directory.CreateDirectory(Path.Combine(folder, "Output", "Extract")); return Exe(folder, setup); }, category.ToUpperInvariant(), null);

			Assert.True(response.Success, response.ErrorMessage);
			Assert.Equal(app.Id, response.ApplicationId);
			// With secunia_custom_naming set, the install command names sps.exe instead of the
			// setup.exe that was written, followed by package_arguments.
			Assert.Equal("sps.exe /S", (string)app.Json["installCommandLine"]);
			Assert.Equal("x86, x64", (string)app.Json["applicableArchitectures"]);
			Assert.Equal("Galmevik", (string)app.Json["publisher"]);
			Assert.Null(app.Json["msiInformation"]);
			// One registry rule for the 64-bit key and one under Wow6432Node, both ending in the
			// package id.
			Assert.Equal(new[] { @"HKLM:\Software\Galmevik\Updates\Installed\" + packageId, @"HKLM:\SOFTWARE\Wow6432Node\Galmevik\Updates\Installed\" + packageId },
				Rules(app, "win32LobAppRegistryRule").Select(r => $"{r["keyPath"]}"));
			Assert.All(Rules(app, "win32LobAppRegistryRule"), r => Assert.Equal("requirement:doesNotExist", $"{r["ruleType"]}:{r["operationType"]}"));
			Assert.Contains("$RegistryCondition", DetectionScript(app));
			var file = app.Files.Single();
			// Here 5 MiB takes two blocks, and in the last test 8 MiB also takes two; both counts
			// hold only for a block size of at least 4 MiB and under 5 MiB.
			Assert.Equal(2, file.BlockIds.Count);
			Assert.Equal("commitFileSuccess", (string)file.Json["uploadState"]);
			Assert.Single(Cloud.StandIn.Categories, c => ((string)c["displayName"]).Equals(category, StringComparison.OrdinalIgnoreCase));
			Assert.Equal(new[] { categoryId }, app.CategoryIds);
			Assert.Empty(app.Assignments);
		}

		[Fact]
		public void PublishPackage_CommitRefusedOrLeftPending_RollsTheAppBackAndAnswersAnError()
		{
			(PublishAppResponse, StoredApp) PublishSetup(string name) =>
				Publish(name, Task($"\"package_name\":\"{name}\",\"filename\":\"setup.exe\",\"vendor_name\":\"Vendor Inc\",\"vpm_id\":\"vpm-1\",\"package_id\":\"{Guid.NewGuid()}\""),
					folder => Exe(folder, Encoding.ASCII.GetBytes("setup")), null, null);

			// Every request whose path ends in /commit is refused; the flag lives on the shared
			// server, so finally clears it even when an assertion fails.
			Cloud.StandIn.Refuse = (method, path) => path.EndsWith("/commit");
			try
			{
				var (response, app) = PublishSetup("Refused " + Guid.NewGuid().ToString("N"));

				Assert.False(response.Success);
				Assert.Contains("refuse POST", response.ErrorMessage);
				// No app with that name remains, so the app created before the commit was removed
				// again.
				Assert.Null(app);
			}
			finally
			{
				Cloud.StandIn.Refuse = null;
			}

			// Here the commit is accepted but the file stays pending, and the client is expected
			// to stop with FileReqNotComplete and remove the app as well.
			Cloud.StandIn.CommitPending = true;
			try
			{
				var (response, app) = PublishSetup("Pending " + Guid.NewGuid().ToString("N"));

				Assert.False(response.Success);
				Assert.Equal(ErrorConstants.FileReqNotComplete, response.ErrorMessage);
				Assert.Null(app);
			}
			finally
			{
				Cloud.StandIn.CommitPending = false;
			}
		}

		[Fact]
		public void UploadFileToAzureStorage_FileOfWholeBlocks_IsUploadedWithoutAnEmptyBlock()
		{
			var app = new StoredApp(new JObject { ["id"] = Guid.NewGuid().ToString() });
			var file = new StoredFile("1", Guid.NewGuid().ToString());
			app.Files.Add(file);
			Cloud.StandIn.Apps[app.Id] = app;
			var path = Path.GetTempFileName();
			var content = new byte[8 * 1024 * 1024];
			new Random(11).NextBytes(content);
			File.WriteAllBytes(path, content);

			// The URL targets the local server's port with the file id as blob name, so the upload
			// is expected to reach the StoredFile registered above.
			AzureStorageClient.UploadFileToAzureStorageAsync($"http://127.0.0.1:{Cloud.StandIn.Port}/standin/intune/{file.Id}.bin?sv=2018-03-28&sr=b&sp=rw&sig=x", path).GetAwaiter().GetResult();

			// 8 MiB is an exact multiple of the block size implied above, so an extra zero-byte
			// remainder block would make three ids; the content must also come back byte for byte.
			Assert.Equal(2, file.BlockIds.Count);
			Assert.Equal(content, file.Content);
			File.Delete(path);
		}
	}
}
