using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.UpdateServices.Administration;
using Newtonsoft.Json.Linq;
using Welrotec.SVM.Patch.Daemon;
using Xunit;

namespace Welrotec.Tests.Daemon
{
    /// <summary> The daemon's jobs (PLAN.md S1, S2, S5-S12), each run by the service's poll loop </summary>
    [Collection("Daemon")]
    public class DaemonJobsTests
    {
        /// <summary>
        /// The collection fixture is created once for the whole "Daemon" collection, so the
        /// service, WSUS content and stored configuration carry over from one test to the next.
        /// </summary>
        readonly DaemonFixture D;

        public DaemonJobsTests(DaemonFixture fixture)
        {
            D = fixture;
        }

        /// <summary>
        /// Builds the publish_package payload around a file already on the file server. vpm and
        /// template are serialized as null unless given. Callers pass (null, null) with a null
        /// filename when the package has no download, as in the uninstall and locally signed cases.
        /// </summary>
        static object Package(Guid id, (Uri Url, string Sha1) file, string filename, string vpm = null, string template = null) => new
        {
            package_id = id,
            url = file.Url,
            sha1 = file.Sha1,
            filename,
            vpm_id = vpm,
            template_id = template,
            package_name = "Test App 2.0",
            product_name = "Test App",
            vendor_name = "Test Vendor",
            patched_version = "2.0.0.0",
            minimum_version = "1.0.0.0",
            package_system = "both32and64",
            package_paths = new[] { new { path_data = @"Test\app.exe", csidls = new[] { 38 } } },
        };

        /// <summary>
        /// Publishes a new random MSI under a new package id and asserts success, so the caller
        /// starts from an update already present in WSUS. Callers that pass no vpm id all share the
        /// default one.
        /// </summary>
        Guid PublishMsi(string vpm = "vpm-approve")
        {
            var id = Guid.NewGuid();
            Assert.Equal("success", (string)D.RunTask("publish_package", Package(id, D.Files.Add("app.msi"), "app.msi", vpm))["status"]);
            return id;
        }

        /// <summary>
        /// Finds the update whose update id equals the task's package_id. Null means no such update
        /// remains, which is how removal is checked.
        /// </summary>
        Update Published(Guid id) => D.Wsus.GetUpdates().Cast<Update>().SingleOrDefault(u => u.Id.UpdateId == id);

        [Fact]
        public void PollLoopLogsInWithTheStoredTokensRunsEachTaskAndPostsItsResult()
        {
            // update_daemon is expected to fail whatever its version value, and the unknown type
            // must fail with the reason text "Unknown task type".
            var groups = DaemonFixture.NewTask("get_groups", null, out var groupsId);
            var update = DaemonFixture.NewTask("update_daemon", new { version = "9.0" }, out var updateId);
            var unknown = DaemonFixture.NewTask("defragment_disks", null, out _);

            // Run waits only for the last task. The other two results are read with a zero wait,
            // so they must already be posted by the time the last one arrives.
            var last = D.Run(groups, update, unknown);

            Assert.Equal("success", (string)D.Svm.WaitForResult(groupsId, TimeSpan.Zero)["status"]);
            Assert.Equal("failed", (string)D.Svm.WaitForResult(updateId, TimeSpan.Zero)["status"]);
            Assert.Equal("failed", (string)last["status"]);
            Assert.Equal("Unknown task type", (string)last["reason"]);
            // A new DaemonConfig loaded from the registry shows what the service stored after
            // logging in: a refresh token and a daemon id.
            var stored = new DaemonConfig();
            stored.Load();
            Assert.False(string.IsNullOrEmpty(stored.RefreshToken));
            Assert.False(string.IsNullOrEmpty(stored.DaemonId));
        }

        [Fact]
        public void PublishVpmMsiReplacesTheProductsEarlierPackage()
        {
            // Both publishes carry vpm-42, so the second must replace the first update in WSUS
            // rather than sit beside it.
            var first = PublishMsi("vpm-42");
            var second = Guid.NewGuid();

            var result = D.RunTask("publish_package", Package(second, D.Files.Add("app.msi"), "app.msi", "vpm-42"));

            Assert.Equal("success", (string)result["status"]);
            Assert.Equal(second.ToString(), (string)result["data"]["package_id"]);
            Assert.Equal(DaemonFixture.WsusName, (string)result["data"]["wsus_server"]);
            Assert.Null(Published(first));
            var update = Published(second);
            // The MSI itself is the only content file. The checks also cover a processor condition
            // in the installable rule, a non-empty is-installed rule and the csi_vpm_id tag in the
            // description.
            Assert.Equal(new[] { "app.msi" }, update.ContentFiles);
            Assert.Contains("bar:Processor", update.Package.IsInstallable);
            Assert.False(string.IsNullOrEmpty(update.Package.InstallableItems[0].IsInstalledApplicabilityRule));
            Assert.Contains("csi_vpm_id:vpm-42", update.Description);
        }

        [Fact]
        public void PublishRefusesADownloadWithTheWrongSha1()
        {
            var id = Guid.NewGuid();
            var file = D.Files.Add("app.msi");

            // A 40-character sha1 that is not the file's own hash. The download must be refused,
            // the message must name SHA1, and no update may appear.
            var result = D.RunTask("publish_package", Package(id, (file.Url, new string('0', 40)), "app.msi", "vpm-sha1"));

            Assert.Equal("failed", (string)result["status"]);
            Assert.Contains("SHA1", (string)result["data"]["Message"]);
            Assert.Null(Published(id));
        }

        [Fact]
        public void PublishSkipsTheRegistryRulesOfAPathOutsideHklm()
        {
            var id = Guid.NewGuid();
            var data = JObject.FromObject(Package(id, D.Files.Add("app.msi"), "app.msi", "vpm-hkcu"));
            // This single path replaces the default one and points its string registry value at
            // HKCU. The superseded rule must then hold no RegSz test.
            data["package_paths"] = JArray.FromObject(new[] { new { path_data = "app.exe", regsz = new { key = @"HKCU\Software\Test", value = "InstallDir" } } });

            var result = D.RunTask("publish_package", data);

            Assert.Equal("success", (string)result["status"]);
            Assert.DoesNotContain("RegSz", Published(id).Package.InstallableItems.Single().IsSupersededApplicabilityRule);
        }

        [Fact]
        public void PublishSpsPackageBuildsSpsExeWithTheScriptAndFiles()
        {
            var id = Guid.NewGuid();
            var extra = D.Files.Add("extra.dat");
            // The template id and sps_script make the daemon wrap setup.exe, the ps1 script and
            // the additional file into sps.exe. sps.exe then becomes the update's only content
            // file.
            var data = JObject.FromObject(Package(id, D.Files.Add("setup.exe"), "setup.exe", template: "tpl-1"));
            data["sps_script"] = JObject.FromObject(new { type = "ps1", script = "Start-Process setup.exe" });
            data["additional_packages"] = JArray.FromObject(new[] { new { url = extra.Url, filename = "extra.dat", sha1 = extra.Sha1 } });

            var result = D.RunTask("publish_package", data);

            Assert.Equal("success", (string)result["status"]);
            Assert.Equal(new[] { "sps.exe" }, Published(id).ContentFiles);
            // The built sps.exe is taken from the cache folder named by the package id and run
            // under mono with a target folder. The sorted names it unpacks must be exactly the
            // extra file, script.ps1 (named after the script type) and the installer.
            var unpacked = Path.Combine(D.Root, "sps-" + id);
            DaemonFixture.Exec("mono", $"\"{Path.Combine(D.CacheDir, id.ToString(), "sps.exe")}\" \"{unpacked}\"");
            Assert.Equal(new[] { "extra.dat", "script.ps1", "setup.exe" }, Directory.GetFiles(unpacked).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void PublishUninstallPackageWrapsOnlyTheScript()
        {
            var id = Guid.NewGuid();
            // No download and no filename, publish_type set to 1 and a vbs script: the unpacked
            // sps.exe must hold only script.vbs.
            var data = JObject.FromObject(Package(id, (null, null), null, template: "tpl-uninstall"));
            data["publish_type"] = 1;
            data["sps_script"] = JObject.FromObject(new { type = "vbs", script = "WScript.Echo 1" });

            var result = D.RunTask("publish_package", data);

            Assert.Equal("success", (string)result["status"]);
            var unpacked = Path.Combine(D.Root, "sps-" + id);
            DaemonFixture.Exec("mono", $"\"{Path.Combine(D.CacheDir, id.ToString(), "sps.exe")}\" \"{unpacked}\"");
            Assert.Equal(new[] { "script.vbs" }, Directory.GetFiles(unpacked).Select(Path.GetFileName));
        }

        [Fact]
        public void ApprovePackageApprovesTheTasksGroupsAndListsInvalidOnes()
        {
            var id = PublishMsi();
            var pilot = D.Wsus.CreateComputerTargetGroup("Pilot " + id);
            var missing = Guid.NewGuid().ToString();

            var result = D.RunTask("approve_package", new { package_id = id, target_groups = new[] { pilot.Id.ToString(), missing } });

            Assert.Equal("success", (string)result["status"]);
            // Approved groups are reported by name, invalid ones by the id that was sent. The
            // update must hold exactly one Install approval for the real group.
            Assert.Equal(new[] { pilot.Name }, result["data"]["approved_groups"].ToObject<string[]>());
            Assert.Equal(new[] { missing }, result["data"]["invalid_groups"].ToObject<string[]>());
            Assert.Single(Published(id).GetUpdateApprovals(pilot).Cast<IUpdateApproval>(), a => a.Action == UpdateApprovalAction.Install);
        }

        [Fact]
        public void DeletePackageRemovesItAndReportsAMissingOne()
        {
            var id = PublishMsi("vpm-delete");

            // The same package is deleted twice. The second call still reports success, but its
            // message says the package was not found.
            Assert.Equal("success", (string)D.RunTask("delete_package", new { package_id = id })["status"]);
            Assert.Null(Published(id));

            var again = D.RunTask("delete_package", new { package_id = id });
            Assert.Equal("success", (string)again["status"]);
            Assert.Contains("not found", (string)again["data"]["message"]);
        }

        [Fact]
        public void AgentUpdatePublishesTheScanAgentAndApprovesItForTheGroups()
        {
            var group = D.Wsus.CreateComputerTargetGroup("Agents " + Guid.NewGuid());
            var agent = D.Files.Add("SvmScan.exe");

            var result = D.RunTask("agent_update", new
            {
                url = agent.Url,
                version = "7.1.0.0",
                file_name = "SvmScan.exe",
                groups = new[] { new { server_id = D.Wsus.GetConfiguration().ServerId.ToString(), group_id = group.Id.ToString() } },
            });

            Assert.Equal("success", (string)result["status"]);
            var update = D.Wsus.GetUpdates().Cast<Update>().Single(u => u.Title == "Deployment package for Software Vulnerability Manager Scan Agent");
            Assert.Equal(new[] { "SvmScan.exe" }, update.ContentFiles);
            Assert.True(update.GetUpdateApprovals(group).Cast<IUpdateApproval>().Any(a => a.Action == UpdateApprovalAction.Install));
        }

        [Fact]
        public void GetGroupsReportsTheServerAndItsGroupTree()
        {
            var child = D.Wsus.CreateComputerTargetGroup("Servers " + Guid.NewGuid());

            // The fixture has one WSUS server, so Single holds. Its tree has All Computers as the
            // only root, with both the new group and Unassigned Computers directly beneath it.
            var server = D.RunTask("get_groups", null)["data"]["servers"].Single();

            Assert.Equal(DaemonFixture.WsusName, (string)server["name"]);
            var root = server["groups"].Single();
            Assert.Equal("All Computers", (string)root["name"]);
            Assert.Contains(child.Name, root["groups"].Select(g => (string)g["name"]));
            Assert.Contains("Unassigned Computers", root["groups"].Select(g => (string)g["name"]));
        }

        [Fact]
        public void GetInfoPackageReportsApprovalAndCountsPerGroup()
        {
            var id = PublishMsi("vpm-info");
            var group = D.Wsus.CreateComputerTargetGroup("Info " + id);
            // A computer in the group is marked Installed for this update before the approval. The
            // group's statistics must then say approved with an installed count of 1.
            var computer = D.Wsus.AddComputerTarget("pc1.example.test", "10.0.0.1", group);
            computer.SetUpdateInstallationState(id, UpdateInstallationState.Installed);
            D.RunTask("approve_package", new { package_id = id, target_groups = new[] { group.Id.ToString() } });

            var result = D.RunTask("get_info_package", new { package_id = id.ToString() });

            var stats = result["data"]["groups"].Single(g => (string)g["group_id"] == group.Id.ToString());
            Assert.True((bool)stats["is_approved"]);
            Assert.Equal(1, (int)stats["installed"]);
        }

        [Fact]
        public void GetInfoAllPackagesListsEveryPublishedPackage()
        {
            var id = PublishMsi("vpm-all");

            // The server is matched by its WSUS server id. The package only has to be among those
            // listed, because earlier tests publish into the same server.
            var server = D.RunTask("get_info_all_packages", null)["data"]["servers"].Single();

            Assert.Equal(D.Wsus.GetConfiguration().ServerId.ToString(), (string)server["server_id"]);
            Assert.Contains(id.ToString(), server["packages"].Select(p => (string)p["package_id"]));
        }

        [Fact]
        public void SignPackageThenTheSignedCabIsReportedAndPublishedSigned()
        {
            var id = Guid.NewGuid();
            var file = D.Files.Add("setup.msi");
            // The result's data.path names the unsigned cab left for the external signer. The test
            // plays that signer itself below.
            var sign = D.RunTask("sign_package", new { url = file.Url, file_name = "setup.msi", hash = file.Sha1, package_id = id });
            Assert.Equal("success", (string)sign["status"]);

            // the external signer signs the unsigned cab into the Signed folder
            var unsigned = (string)sign["data"]["path"];
            var signedDir = Path.Combine(DaemonConsts.SvmSignDir, "Signed", id.ToString());
            var signedCab = Path.Combine(signedDir, "setup.cab");
            var keys = Path.Combine(D.Root, "signer");
            Directory.CreateDirectory(keys);
            // A throwaway self-signed key and certificate, valid two days, come from openssl.
            // osslsigncode then writes the signed cab into Signed/<package id>, the path the
            // daemon is expected to report.
            DaemonFixture.Exec("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=Signer -keyout \"{keys}/key.pem\" -out \"{keys}/cert.pem\"");
            DaemonFixture.Exec("osslsigncode", $"sign -certs \"{keys}/cert.pem\" -key \"{keys}/key.pem\" -in \"{unsigned}\" -out \"{signedCab}\"");

            for (int i = 0; i < 30 && D.Svm.PackagesSigned.Count(p => (string)p.Value["id"] == id.ToString()) == 0; i++)
            {
                D.Service.Command(DaemonService.CustomCommand.PollTasksNow);
                Thread.Sleep(500);
            }
            Assert.Equal(signedCab, (string)D.Svm.PackagesSigned.Single(p => (string)p.Value["id"] == id.ToString()).Value["path"]);

            // The signed cab is published through local_path with no URL or sha1. The resulting
            // update must be flagged PublishedSigned.
            var data = JObject.FromObject(Package(id, (null, null), null, vpm: "vpm-signed"));
            data["local_path"] = signedCab;
            var publish = D.RunTask("publish_package", data);

            Assert.Equal("success", (string)publish["status"]);
            Assert.True(Published(id).PublishedSigned);
        }

        [Fact]
        public void ServiceCommandsReachTheRunningService()
        {
            // EnableLogging must create the log folder taken from the LogFile path in the
            // configuration.
            D.Service.Command(DaemonService.CustomCommand.EnableLogging);
            Assert.True(Directory.Exists(Path.Combine(D.Root, "log")));
            D.Service.Command(DaemonService.CustomCommand.DisableLogging);

            // ReloadConfig: StopTasksOnFailure now holds, so the second failing task stays queued; FlushTasks fails it
            SetStopTasksOnFailure(true);
            // Both tasks are queued before any poll is forced. The second result is read with a
            // zero wait straight after FlushTasks, so the flush must have posted it by the time
            // the command returns.
            D.Svm.QueueTasks(DaemonFixture.NewTask("update_daemon", null, out var firstId));
            D.Svm.QueueTasks(DaemonFixture.NewTask("update_daemon", null, out var secondId));
            Assert.Equal("failed", (string)D.WaitFor(firstId)["status"]);
            // The setting is switched back off before the flush and stays off for later tests that
            // share the service.
            SetStopTasksOnFailure(false);
            D.Service.Command(DaemonService.CustomCommand.FlushTasks);
            Assert.Equal("flushing tasks", (string)D.Svm.WaitForResult(secondId, TimeSpan.Zero)["reason"]);

            // ClearCache empties the file cache
            PublishMsi("vpm-clear");
            // The publish above puts files in the cache. After ClearCache, only cache.json may
            // remain anywhere beneath the cache folder.
            D.Service.Command(DaemonService.CustomCommand.ClearCache);
            Assert.Empty(Directory.GetFiles(D.CacheDir, "*", SearchOption.AllDirectories).Where(f => Path.GetFileName(f) != "cache.json"));
        }

        /// <summary>
        /// Edits the stored configuration and makes the running service reload it. Loading first
        /// keeps every other stored value, and the wait stops the service's own save from
        /// overwriting the edit.
        /// </summary>
        void SetStopTasksOnFailure(bool stop)
        {
            Thread.Sleep(300); // the poll loop saves its configuration after posting the last result
            var config = new DaemonConfig();
            config.Load();
            config.StopTasksOnFailure = stop;
            config.Save();
            D.Service.Command(DaemonService.CustomCommand.ReloadConfig);
        }
    }
}
