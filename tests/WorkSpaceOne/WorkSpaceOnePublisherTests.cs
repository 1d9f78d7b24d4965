/*
 * Tests the publisher end to end against an in-process Ws1Server that each test seeds with one API
 * account and one organization group. The tests build application data, validate it, upload a
 * package to get a blob id, and create or install an application from that blob. They then query,
 * update and delete the application through the same publisher. Other tests sign calls with a
 * certificate instead of a password, check failures on incomplete connection data, a wrong
 * password or a plain HTML web server, and refuse empty properties and unknown package extensions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WorkSpaceOne;
using WorkSpaceOne.Models;
using WorkSpaceOnePublisher.Models;
using Ws1;
using Xunit;
using Publisher = WorkSpaceOnePublisher.WorkSpaceOnePublisher;

namespace Welrotec.Tests
{
	/// <summary>
	/// xUnit creates a new instance for each test, so every test gets its own server, organization
	/// group and temp directory, and Dispose removes them afterwards.
	/// </summary>
	public class WorkSpaceOnePublisherTests : IDisposable
	{
		private const string Tenant = "TENANTCODE1";
		private readonly Ws1Server _server = new Ws1Server(Tenant);
		private readonly string _groupId;
		/// <summary>
		/// The "N" GUID format gives 32 hex digits without hyphens, so each instance writes into
		/// its own directory.
		/// </summary>
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "ws1-" + Guid.NewGuid().ToString("N"));
		private readonly Publisher _publisher = new Publisher();

		/// <summary>
		/// The account and group are registered before Start, so they exist by the time the first
		/// request arrives.
		/// </summary>
		public WorkSpaceOnePublisherTests()
		{
			_server.AddAccount("api-admin", "s3cret");
			// Kept as a string because it is assigned straight to LocationGroupId and compared
			// with Id.Value.ToString().
			_groupId = _server.AddOrganizationGroup("Welrotec", "welrotec").ToString();
			_server.Start();
			Directory.CreateDirectory(_dir);
		}

		public void Dispose()
		{
			_server.Dispose();
			// The recursive delete also removes the generated packages and certificate files.
			Directory.Delete(_dir, true);
		}

		/// <summary>
		/// The password is a parameter so a test can pass a wrong one and get a 401.
		/// </summary>
		private WorkSpaceOneConnectionDataBasic Basic(string password = "s3cret") =>
			new WorkSpaceOneConnectionDataBasic(_server.Url, Tenant, "api-admin", password);

		/// <summary>
		/// Writes a small fixed byte payload under the given name; the publisher picks the package
		/// type from the file extension, as the .zip case below shows.
		/// </summary>
		private string Package(string name)
		{
			var path = Path.Combine(_dir, name);
			File.WriteAllBytes(path, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 1, 2, 3 });
			return path;
		}

		[Fact]
		public async Task Msi_is_uploaded_and_installed_then_found_by_bundle_id_updated_and_deleted()
		{
			var msi = Package("7z2301-x64.msi");
			var appData = new WorkSpaceOneJsonBuilder().BuildWorkSpaceOneAppData(msi, SvmTasks.VpmMsi);
			appData.LocationGroupId = _groupId;
			Assert.True(_publisher.ValidateAppDetails(JsonConvert.SerializeObject(appData)).IsSuccess);

			// Before any upload, a lookup by bundle id still counts as success but answers 204
			// NoContent.
			var none = _publisher.GetBundledApplications(Basic(), appData.BundleId);
			Assert.True(none.IsSuccess);
			Assert.Equal(HttpStatusCode.NoContent, none.StatusCode);

			var info = new PackageInformation { PackagePath = msi };
			var uploader = _publisher.GetPackageUploader(Basic(), info);
			var uploaded = await uploader.UploadPackage(_groupId, info, CancellationToken.None);
			Assert.True(uploaded.IsSuccess, uploaded.Error.Message);
			// The blob id is read from "Value" in the upload reply, then parsed as the server's
			// int key to check that the stored bytes equal the file.
			appData.BlobId = JObject.Parse(uploaded.JsonData)["Value"].ToString();
			Assert.Equal(File.ReadAllBytes(msi), _server.Blobs[int.Parse(appData.BlobId)]);

			// The install goes through the same uploader that did the upload, using data that now
			// carries the blob id.
			var begun = uploader.BeginInstall(JsonConvert.SerializeObject(appData));
			Assert.True(begun.IsSuccess, begun.Error.Message);
			var created = JObject.Parse(begun.JsonData);
			string id = created["Id"]["Value"].ToString();

			var found = JObject.Parse(_publisher.GetBundledApplications(Basic(), appData.BundleId).JsonData)["Application"].Single();
			Assert.Equal((id, "23.1.0.0", "Active"), (found["Id"]["Value"].ToString(), (string)found["AppVersion"], (string)found["Status"]));

			appData.ApplicationName = "7-Zip (x64)";
			var updated = _publisher.UpdateApplicationDetails(Basic(), id, JsonConvert.SerializeObject(appData));
			Assert.True(updated.IsSuccess, updated.Error.Message);
			// Updating keeps the application's identity: the Uuid from creation comes back
			// unchanged.
			Assert.Equal((string)created["Uuid"], (string)JObject.Parse(updated.JsonData)["Uuid"]);
			Assert.Equal("7-Zip (x64)", (string)JObject.Parse(_publisher.GetApplicationDetails(Basic(), id).JsonData)["ApplicationName"]);

			Assert.True(_publisher.DeleteApplication(Basic(), id).IsSuccess);
			// With the only application deleted, listing answers 204 and the details lookup fails.
			Assert.Equal(HttpStatusCode.NoContent, _publisher.GetAllApplications(Basic()).StatusCode);
			Assert.False(_publisher.GetApplicationDetails(Basic(), id).IsSuccess);
		}

		[Fact]
		public async Task Certificate_signed_calls_read_system_info_and_groups_and_create_an_exe_application()
		{
			var cert = MakeCertificate();
			_server.Thumbprints.Add(cert.Thumbprint);
			// The resolver returns the certificate only for its own thumbprint and null otherwise;
			// the server accepts it because the thumbprint was registered above.
			var conn = new WorkSpaceOneConnectionDataCert(_server.Url, Tenant, cert.Thumbprint, t => t == cert.Thumbprint ? cert : null);

			var system = _publisher.GetSystemInfo(conn);
			Assert.True(system.IsSuccess, system.Error.Message);
			Assert.Equal(Tenant, (string)JObject.Parse(system.JsonData)["TenantCode"]);
			var groups = JsonConvert.DeserializeObject<LocationGroupsRoot>(_publisher.GetOrganizationGroups(conn).JsonData);
			Assert.Equal(("Welrotec", "welrotec", _groupId), (groups.LocationGroups[0].Name, groups.LocationGroups[0].GroupId, groups.LocationGroups[0].Id.Value.ToString()));

			var exe = Package("sps.exe");
			var info = new PackageInformation { PackagePath = exe };
			var uploader = _publisher.GetPackageUploader(conn, info);
			// The blob id comes from "Value" in the upload reply, just as in the MSI test.
			var blob = JObject.Parse((await uploader.UploadPackage(_groupId, info, CancellationToken.None)).JsonData)["Value"].ToString();
			var appData = new WorkSpaceOneJsonBuilder().BuildWorkSpaceOneAppData(exe, SvmTasks.SpsExe(0));
			appData.LocationGroupId = _groupId;
			appData.BlobId = blob;
			Assert.True(uploader.CreateApplication(JsonConvert.SerializeObject(appData)).IsSuccess);

			var all = JObject.Parse(_publisher.GetAllApplications(conn).JsonData)["Application"].Single();
			Assert.Equal(("Mozilla Firefox", blob), ((string)all["ApplicationName"], (string)all["BlobId"]));
		}

		[Fact]
		public void Incomplete_connection_data_throws_and_a_wrong_password_is_answered_401_and_an_html_error_page_keeps_the_web_error()
		{
			// Missing connection fields throw before any request is sent, unlike server errors,
			// which come back as a failed result.
			Exception Fails(IWorkSpaceOneConnectionData conn) => Assert.ThrowsAny<Exception>(() => _publisher.GetSystemInfo(conn));
			Assert.Contains("Server is not specified", Fails(new WorkSpaceOneConnectionDataBasic(null, Tenant, "api-admin", "s3cret")).Message);
			Assert.Contains("Tenant ID/API key is not specified", Fails(new WorkSpaceOneConnectionDataBasic(_server.Url, "", "api-admin", "s3cret")).Message);
			Assert.Contains("User name for basic authentication is not specified", Fails(new WorkSpaceOneConnectionDataBasic(_server.Url, Tenant, null, "s3cret")).Message);

			// A wrong password gives a failed result whose message holds both the status code and
			// the server's text.
			var refused = _publisher.GetSystemInfo(Basic("wrong"));
			Assert.False(refused.IsSuccess);
			Assert.Contains("401", refused.Error.Message);
			Assert.Contains("User credentials are invalid.", refused.Error.Message);

			// A server address that reaches a web server other than Workspace ONE: it answers with an HTML page.
			using (var site = new HttpListener())
			{
				var url = new Uri($"http://127.0.0.1:{FreePort()}/");
				site.Prefixes.Add(url.ToString());
				site.Start();
				// The background task serves exactly one request: GetContext blocks until the
				// publisher connects, then a 404 HTML page is sent.
				Task.Run(() =>
				{
					var ctx = site.GetContext();
					var page = System.Text.Encoding.ASCII.GetBytes("<html><body><h1>Not Found</h1></body></html>");
					ctx.Response.StatusCode = 404;
					ctx.Response.ContentType = "text/html";
					ctx.Response.OutputStream.Write(page, 0, page.Length);
					ctx.Response.Close();
				});
				var notFound = _publisher.GetSystemInfo(new WorkSpaceOneConnectionDataBasic(url, Tenant, "api-admin", "s3cret"));
				Assert.False(notFound.IsSuccess);
				// The message is the web error's own text, not the HTML body.
				Assert.Equal("The remote server returned an error: (404) Not Found.", notFound.Error.Message);
			}
		}

		/// <summary>
		/// Binding to port 0 lets the OS choose a free port, which is read back and then released
		/// for the listener.
		/// </summary>
		private static int FreePort()
		{
			var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		[Fact]
		public void Empty_mandatory_property_and_unknown_package_type_are_refused()
		{
			// Validation only reads the built data, so the package path does not have to exist.
			var appData = new WorkSpaceOneJsonBuilder().BuildWorkSpaceOneAppData("/cache/7z2301-x64.msi", SvmTasks.VpmMsi);
			appData.ApplicationName = "";
			var invalid = _publisher.ValidateAppDetails(JsonConvert.SerializeObject(appData));
			Assert.False(invalid.IsSuccess);
			Assert.Equal("Invalid Workspace ONE application details. The following properties cannot be empty: ApplicationName", invalid.Error.Message);

			var unknown = Assert.ThrowsAny<Exception>(() => _publisher.GetPackageUploader(Basic(), new PackageInformation { PackagePath = Package("setup.zip") }));
			// The message ends with the refused extension, including its dot.
			Assert.Equal("Unknown package type. .zip", unknown.Message);
		}

		/// <summary>A throwaway certificate with its key, made by openssl (Mono has no CertificateRequest)</summary>
		private X509Certificate2 MakeCertificate()
		{
			// All files go into the test directory, so Dispose deletes them.
			string key = Path.Combine(_dir, "k.pem"), crt = Path.Combine(_dir, "c.pem"), pfx = Path.Combine(_dir, "c.pfx");
			// Makes an unencrypted 2048-bit RSA key and a self-signed certificate valid for two
			// days.
			Run($"req -x509 -newkey rsa:2048 -nodes -keyout {key} -out {crt} -days 2 -subj /CN=ws1-api");
			// Packs the certificate and key into a PKCS#12 file with password "x", using SHA1/3DES
			// for encryption and MAC; the constructor below opens it with the same password.
			Run($"pkcs12 -export -in {crt} -inkey {key} -out {pfx} -passout pass:x -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
			return new X509Certificate2(pfx, "x");
		}

		/// <summary>
		/// Runs openssl and reads stderr to the end before waiting, so a full pipe cannot stall the
		/// child; a nonzero exit fails the test with stderr as the message.
		/// </summary>
		private static void Run(string args)
		{
			var psi = new ProcessStartInfo("openssl", args) { UseShellExecute = false, RedirectStandardError = true };
			using (var p = Process.Start(psi))
			{
				string err = p.StandardError.ReadToEnd();
				p.WaitForExit();
				Assert.True(p.ExitCode == 0, err);
			}
		}
	}
}
