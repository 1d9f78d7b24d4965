using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Svm;
using Welrotec.IntuneWinPublish;
using Welrotec.SVM.Patch.Daemon;
using Welrotec.Tests.Daemon;
using Welrotec.Tests.Intune;
using Ws1;
using Xunit;

namespace Welrotec.Tests.Distribution
{
	/// <summary> The SVM, Workspace ONE and file stand-ins; the registry configuration as it was before, restored at the end </summary>
	public sealed class DistributionFixture : IDisposable
	{
		public readonly string Root = Path.Combine(Path.GetTempPath(), "dist-tests-" + Guid.NewGuid().ToString("N"));
		public readonly SvmServer Svm = new SvmServer();
		public readonly Ws1Server Ws1 = new Ws1Server("dist-tenant");
		public readonly FileServer Files;
		public readonly string Ws1Group;
		readonly DaemonConfig _before;

		public DistributionFixture()
		{
			// An existing registry path is kept, for example one the daemon fixture set in the
			// same process. Only when none is set does a private one go under this fixture's root.
			if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
				Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
			// Read before anything is saved, so Dispose can write it back.
			_before = DaemonConfig.Load(null);
			Files = new FileServer(Path.Combine(Root, "www"));
			Svm.AddAccountToken("dist-account");
			Ws1.AddAccount("svmpatch", "ws1-password");
			// The organization group id as a string, placed into every WS1 configuration below.
			Ws1Group = Ws1.AddOrganizationGroup("SVM Patch", "svmpatch").ToString();
			Ws1.Start();
			// The instance is dropped at once, so only what its construction sets up is used: the
			// cache under this fixture's root.
			new TestCache(new TestServices(new DaemonConfig()), Path.Combine(Root, "cache"));
		}

		/// <summary> A real MSI (TestMsi) on the file server: its URL, sha1 and local path </summary>
		public (Uri Url, string Sha1, string Path) AddMsi()
		{
			var folder = Guid.NewGuid().ToString("N");
			// TestMsi.Build writes into a new folder under the file server's root, so the URL path
			// is that folder plus app.msi. The sha1 is hex without dashes, as payloads carry it.
			var path = TestMsi.Build(Directory.CreateDirectory(Path.Combine(Root, "www", folder)).FullName, "app.msi");
			using (var sha1 = SHA1.Create())
				return (new Uri(Files.Url, folder + "/app.msi"), BitConverter.ToString(sha1.ComputeHash(File.ReadAllBytes(path))).Replace("-", ""), path);
		}

		/// <summary> Saves the configuration to the registry, queues the tasks, runs one check-in as the daemon's poll does; the last task's result </summary>
		internal async Task<JObject> Run(DaemonConfig config, params string[] tasks)
		{
			// Connection fields are overwritten on every call, so each test's config only needs
			// its distribution settings.
			config.SvmApiUri = Svm.Url;
			config.AccountToken = "dist-account";
			config.SvmToken = "svm-user";
			config.LogFile = Path.Combine(Root, "log", "svmpatch.log");
			config.Save();
			foreach (var task in tasks)
				Svm.QueueTasks(task);
			// The provider lives for this one check-in. ExecuteTasks must finish before the last
			// result is read with a zero wait.
			using (var services = new DaemonServiceProvider(CancellationToken.None))
				await DaemonWorkItem.ExecuteTasks(await services.GetService<ISvmApi>().GetTasksAsync(), services);
			return Svm.WaitForResult((string)JObject.Parse(tasks.Last())["task_id"], TimeSpan.Zero);
		}

		public void Dispose()
		{
			_before.Save();
			Svm.Dispose();
			Ws1.Dispose();
			Files.Dispose();
		}
	}

	/// <summary> publish_package to Intune and to Workspace ONE (PLAN.md S3, S4), as the daemon runs a check-in's tasks </summary>
	[Collection("Cloud")]
	public class DistributionTests : IClassFixture<DistributionFixture>
	{
		readonly DistributionFixture F;

		public DistributionTests(DistributionFixture fixture)
		{
			F = fixture;
		}

		static string Publish(object data, out string id) => DaemonFixture.NewTask("publish_package", data, out id);

		/// <summary>
		/// Each call gets a new package_id, while the vpm id is whatever the caller passes, so two
		/// calls with one vpm express a republish of the same product.
		/// </summary>
		static object Vpm(string vpm, (Uri Url, string Sha1, string Path) msi) => new
		{
			package_id = Guid.NewGuid(), url = msi.Url, sha1 = msi.Sha1, filename = "app.msi", vpm_id = vpm,
			package_name = "Demo App 1.2.3", product_name = "Demo App", vendor_name = "Demo Vendor", patched_version = "1.2.3.0",
			minimum_version = "1.0.0.0", architecture = "only64", product_code = TestMsi.ProductCode,
			package_paths = new[] { new { path_data = @"\Demo\app.txt", csidls = new[] { 38 } } },
		};

		/// <summary>
		/// The setup.exe is a random file. Only the product name varies, so two calls with one
		/// product stand for the same app.
		/// </summary>
		object Sps(string product)
		{
			var setup = F.Files.Add("setup.exe");
			return new
			{
				package_id = Guid.NewGuid(), url = setup.Url, sha1 = setup.Sha1, filename = "setup.exe", template_id = "tpl-1",
				package_name = product + " 2.0", product_name = product, vendor_name = "Demo Vendor", patched_version = "2.0.0.0",
				architecture = "both32and64", package_arguments = "/S", sps_script = new { type = "ps1", script = "Start-Process setup.exe" },
			};
		}

		static DaemonConfig Intune(string clientId = Cloud.ClientId, string secret = Cloud.Secret, string category = null, string groups = null) => new DaemonConfig
		{
			DistributionTo = DistributionSystem.Intune, TenantId = Cloud.Tenant, ClientId = clientId, ClientSecret = secret,
			AppCategory = category, IntuneObjectId = groups,
		};

		DaemonConfig Ws1(Ws1Server server = null, string thumbprint = null) => new DaemonConfig
		{
			DistributionTo = DistributionSystem.WS1, Ws1ServerUri = (server ?? F.Ws1).Url, Ws1TenantId = (server ?? F.Ws1).TenantCode,
			Ws1OrgGroupId = F.Ws1Group, WS1AuthType = thumbprint == null ? AuthenticationType.Basic : AuthenticationType.Certificate,
			Ws1UserName = thumbprint == null ? "svmpatch" : null, Ws1Password = thumbprint == null ? "ws1-password" : null, Ws1Thumbprint = thumbprint,
		};

		static void Succeeded(JObject result) => Assert.True((string)result["status"] == "success", result.ToString());

		static void Failed(string message, JObject result)
		{
			Assert.Equal("failed", (string)result["status"]);
			Assert.Equal(message, (string)result["data"]["Message"]);
		}

		JObject Ws1App(JObject result) => F.Ws1.Apps.Values.SingleOrDefault(a => (string)a["Uuid"] == (string)result["data"]["w1_uuid"]);

		[Fact]
		public async Task Intune_PublishesAVpmMsiAndAnSpsPackageAsCommittedAppsWithCategoryAndAssignments()
		{
			var groups = new[] { Cloud.StandIn.AddGroup("Pilot"), Cloud.StandIn.AddGroup("Office") };
			var category = "SVM " + Guid.NewGuid().ToString("N");
			var msi = Publish(Vpm("vpm-" + Guid.NewGuid(), F.AddMsi()), out var msiId);
			var sps = Publish(Sps("Demo Tool"), out var spsId);

			await F.Run(Intune(category: category, groups: string.Join(",", groups)), msi, sps);

			var categoryId = (string)Cloud.StandIn.Categories.Single(c => (string)c["displayName"] == category)["id"];
			// Results are taken msi first, then sps. So apps[0] is checked for the MSI product
			// code, and apps[1] for "sps.exe /S", which is sps.exe followed by package_arguments.
			var apps = new[] { msiId, spsId }.Select(id => F.Svm.WaitForResult(id, TimeSpan.Zero)).Select(result =>
			{
				Succeeded(result);
				var app = Cloud.StandIn.Apps[(string)result["data"]["package_id"]];
				Assert.Equal("1", (string)app.Json["committedContentVersion"]);
				Assert.Equal("commitFileSuccess", (string)app.Files.Single().Json["uploadState"]);
				Assert.Equal(new[] { categoryId }, app.CategoryIds);
				Assert.Equal(groups, app.Assignments.Select(a => (string)a["target"]["groupId"]));
				return app.Json;
			}).ToList();
			Assert.Equal(TestMsi.ProductCode, (string)apps[0]["msiInformation"]["productCode"]);
			Assert.Equal("sps.exe /S", (string)apps[1]["installCommandLine"]);
		}

		[Fact]
		public async Task Intune_PublishFailsWithoutCredentialsAndWithCredentialsTheSignInRefuses()
		{
			// Two separate check-ins: a null secret fails with the configuration message, and an
			// unknown client id fails with the text the error map holds for code 700016.
			var missing = await F.Run(Intune(secret: null), Publish(Sps("Demo Tool"), out _));
			var refused = await F.Run(Intune(clientId: "11111111-0000-4000-8000-000000000000"), Publish(Sps("Demo Tool"), out _));

			Failed("Intune Connection details are not configured.", missing);
			Failed(Constants.AuthErrorMap["700016"], refused);
		}

		[Fact]
		public async Task Ws1_PublishesANewVpmMsi_UpdatesItWhenPublishedAgain_AndReplacesAnExistingSpsApp()
		{
			var vpm = "vpm-" + Guid.NewGuid();
			var msi = F.AddMsi();
			var product = "Demo Tool " + Guid.NewGuid().ToString("N");

			var created = await F.Run(Ws1(), Publish(Vpm(vpm, msi), out _));
			var app = Ws1App(created);
			// The blob is captured after the first publish and must equal the MSI's bytes.
			var blob = F.Ws1.Blobs[int.Parse((string)app["BlobId"])];
			var updated = await F.Run(Ws1(), Publish(Vpm(vpm, msi), out _));
			var sps = await F.Run(Ws1(), Publish(Sps(product), out _));
			var replaced = await F.Run(Ws1(), Publish(Sps(product), out _));

			Succeeded(created);
			Assert.Equal(("127.0.0.1", F.Ws1Group), ((string)created["data"]["w1_server"], (string)created["data"]["w1_location_group_id"]));
			Assert.Equal(File.ReadAllBytes(msi.Path), blob);
			Succeeded(updated);
			// Republishing the vpm keeps the same app object, and one app remains whose BundleId
			// is built from the vpm id. The second sps publish removes the first sps app and
			// leaves one app whose BundleId contains the lower-cased product name.
			Assert.Same(app, Ws1App(updated));
			Assert.Single(F.Ws1.Apps.Values, a => (string)a["BundleId"] == "welrotec-svm-vpm-" + vpm);
			Succeeded(replaced);
			Assert.Null(Ws1App(sps));
			Assert.Equal(Ws1App(replaced), F.Ws1.Apps.Values.Single(a => ((string)a["BundleId"]).Contains(product.ToLower())));
		}

		[Fact]
		public async Task Ws1_PublishFailsWhenTheAppIsAssignedAndActive()
		{
			var vpm = "vpm-" + Guid.NewGuid();
			var msi = F.AddMsi();
			var created = await F.Run(Ws1(), Publish(Vpm(vpm, msi), out _));
			Ws1App(created)["AssignmentStatus"] = "Assigned";

			var again = await F.Run(Ws1(), Publish(Vpm(vpm, msi), out _));

			Failed("Application assigned is already detected in Worspace ONE. Hence skipping the publish.", again);
		}

		[Fact]
		public async Task Ws1_CertificateAuthenticationSignsWithTheCertificateOfTheMachineStore()
		{
			var dir = Directory.CreateDirectory(Path.Combine(F.Root, "cert-" + Guid.NewGuid().ToString("N"))).FullName;
			// Key pair files already present are listed, so the finally block deletes only those
			// this test adds.
			var keypairs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ".mono", "keypairs");
			var keys = Directory.Exists(keypairs) ? Directory.GetFiles(keypairs) : new string[0];
			X509Certificate2 cert = null;
			do
			{
				if (cert != null)
					RemoveFromMachineStore(cert);
				// A self-signed key and certificate, then a PKCS#12 file with SHA1 and 3DES
				// protection under password x. It is loaded back to learn the thumbprint.
				DaemonFixture.Exec("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {dir}/k.pem -out {dir}/c.pem -days 2 -subj /CN=svm-ws1");
				DaemonFixture.Exec("openssl", $"pkcs12 -export -in {dir}/c.pem -inkey {dir}/k.pem -out {dir}/c.pfx -passout pass:x -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
				cert = new X509Certificate2($"{dir}/c.pfx", "x");
				// Mono's X509Store.Add keeps no private key; its certmgr imports the PKCS#12 key with the certificate
				DaemonFixture.Exec("certmgr", $"-add -c -m -p x My {dir}/c.pfx");
			}
			// Mono's BTLS certificates lose a stored key whose private exponent is a byte shorter than the modulus (about one key in 25): make another
			while (!DaemonConfigUtility.FindCertificate(cert.Thumbprint).HasPrivateKey);
			using (var server = new Ws1Server(F.Ws1.TenantCode)) // knows no Basic account
			{
				server.OrganizationGroups.AddRange(F.Ws1.OrganizationGroups);
				server.Thumbprints.Add(cert.Thumbprint);
				server.Start();
				try
				{
					var result = await F.Run(Ws1(server, cert.Thumbprint), Publish(Vpm("vpm-" + Guid.NewGuid(), F.AddMsi()), out _));

					Succeeded(result);
					Assert.Single(server.Apps.Values, a => (string)a["Uuid"] == (string)result["data"]["w1_uuid"]);
				}
				finally
				{
					// Runs even when the publish fails: the certificate leaves the machine store
					// and the new key pair files are deleted.
					RemoveFromMachineStore(cert);
					foreach (var key in Directory.GetFiles(keypairs).Except(keys))
						File.Delete(key);
				}
			}
		}

		/// <summary>
		/// Opens LocalMachine My for writing and removes the certificate. It is used both to drop a
		/// certificate whose key came back without its private part and in cleanup.
		/// </summary>
		static void RemoveFromMachineStore(X509Certificate2 cert)
		{
			using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
			{
				store.Open(OpenFlags.ReadWrite);
				store.Remove(cert);
			}
		}

		[Fact]
		public async Task WsusOnlyTasksFailUnderIntuneAndWorkspaceOne()
		{
			// approve_package under Intune fails with its own unsupported message. delete_package
			// under WS1 fails because no IUpdateServer is registered for that target.
			var approve = await F.Run(Intune(), DaemonFixture.NewTask("approve_package", new { package_id = Guid.NewGuid() }, out _));
			var delete = await F.Run(Ws1(), DaemonFixture.NewTask("delete_package", new { package_id = Guid.NewGuid() }, out _));

			Failed("Approve package task is not supported for Microsoft Intune distribution system", approve);
			Failed("No registered service or provider for IUpdateServer", delete);
		}
	}
}
