// Stand-in for a Workspace ONE UEM server's REST API, as 003's WorkSpaceOnePublisher calls it
// (ConnectionDataExtensions, RestHelper): system info, application search, details, update and delete,
// organization group search, blob upload and internal application begin-install / create.
// Local HTTP on a free loopback port; the aw-tenant-code header and Basic or certificate (CMS-signed URL path)
// authorization are checked; applications, blobs and organization groups are kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Ws1
{
	/// <summary>
	/// Fake REST server whose Start probes for a free loopback port and hands each request to its
	/// own task. A request passes only if aw-tenant-code equals a non-empty TenantCode and it
	/// carries either Basic credentials added by AddAccount or a detached CMS signature over the
	/// URL path whose every signer certificate has a thumbprint in Thumbprints; otherwise it gets
	/// 401. Routing runs under _lock, and one counter numbers groups, blobs and applications alike.
	/// Creating an application needs a stored BlobId and a group matched by numeric Id or GroupId,
	/// and unknown routes get a 404 error object.
	/// </summary>
	public class Ws1Server : IDisposable
	{
		private readonly HttpListener _listener = new HttpListener();
		private readonly object _lock = new object();
		private readonly Dictionary<string, string> _accounts = new Dictionary<string, string>();
		private int _nextId = 1;

		public Ws1Server(string tenantCode)
		{
			TenantCode = tenantCode;
		}

		/// <summary>Value the aw-tenant-code header must carry.</summary>
		public string TenantCode { get; set; }

		/// <summary>Thumbprints of the certificates accepted for certificate authentication.</summary>
		public ISet<string> Thumbprints { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>Organization groups, as the group search answers them.</summary>
		public List<JObject> OrganizationGroups { get; } = new List<JObject>();

		/// <summary>Internal applications by id, as search and details answer them.</summary>
		public Dictionary<int, JObject> Apps { get; } = new Dictionary<int, JObject>();

		/// <summary>Uploaded blobs by id.</summary>
		public Dictionary<int, byte[]> Blobs { get; } = new Dictionary<int, byte[]>();

		/// <summary>Base address, set by Start.</summary>
		public Uri Url { get; private set; }

		public void AddAccount(string userName, string password)
		{
			_accounts[userName] = password;
		}

		/// <returns>The group's numeric id (what organizationgroupid / LocationGroupId name)</returns>
		public int AddOrganizationGroup(string name, string groupId)
		{
			lock (_lock)
			{
				int id = _nextId++;
				OrganizationGroups.Add(new JObject { ["Name"] = name, ["GroupId"] = groupId, ["LocationGroupType"] = "Customer",
					["CreatedOn"] = DateTime.UtcNow.ToString("M/d/yyyy"), ["Id"] = new JObject { ["Value"] = id }, ["Uuid"] = Guid.NewGuid().ToString() });
				return id;
			}
		}

		public Uri Start()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Url = new Uri($"http://127.0.0.1:{port}/");
			_listener.Prefixes.Add(Url.ToString());
			_listener.Start();
			Task.Run(async () =>
			{
				while (_listener.IsListening)
				{
					HttpListenerContext ctx;
					try { ctx = await _listener.GetContextAsync(); }
					catch { return; }
					_ = Task.Run(() => Handle(ctx));
				}
			});
			return Url;
		}

		public void Dispose()
		{
			if (_listener.IsListening)
				_listener.Stop();
			_listener.Close();
		}

		private void Handle(HttpListenerContext ctx)
		{
			var req = ctx.Request;
			int status;
			JToken answer;
			try
			{
				if (!Authorized(req))
				{
					status = 401;
					answer = Error(1005, "User credentials are invalid.");
				}
				else
				{
					lock (_lock)
						status = Route(req, out answer);
				}
			}
			catch (Exception ex)
			{
				status = 500;
				answer = Error(500, ex.Message);
			}

			var resp = ctx.Response;
			resp.StatusCode = status;
			if (answer != null)
			{
				var bytes = Encoding.UTF8.GetBytes(answer.ToString());
				resp.ContentType = "application/json; charset=utf-8";
				resp.ContentLength64 = bytes.Length;
				resp.OutputStream.Write(bytes, 0, bytes.Length);
			}
			resp.Close();
		}

		private bool Authorized(HttpListenerRequest req)
		{
			if (string.IsNullOrEmpty(TenantCode) || req.Headers["aw-tenant-code"] != TenantCode)
				return false;
			var auth = req.Headers["Authorization"] ?? "";
			if (auth.StartsWith("Basic "))
			{
				var pair = Encoding.ASCII.GetString(Convert.FromBase64String(auth.Substring(6))).Split(new[] { ':' }, 2);
				return pair.Length == 2 && _accounts.TryGetValue(pair[0], out var password) && password == pair[1];
			}
			if (auth.StartsWith("CMSURL`1 "))
			{
				// The client signs the URL's path (detached content); the signer's certificate must be a configured one.
				var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(req.Url.AbsolutePath)), true);
				try
				{
					cms.Decode(Convert.FromBase64String(auth.Substring(9)));
					cms.CheckSignature(true);
				}
				catch (Exception)
				{
					return false;
				}
				return cms.SignerInfos.Cast<SignerInfo>().All(s => s.Certificate != null && Thumbprints.Contains(s.Certificate.Thumbprint));
			}
			return false;
		}

		private int Route(HttpListenerRequest req, out JToken answer)
		{
			string path = req.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
			string method = req.HttpMethod;
			answer = null;

			if (method == "GET" && path == "/api/system/info")
			{
				answer = new JObject { ["ProductName"] = "Workspace ONE UEM stand-in", ["ProductVersion"] = GetType().Assembly.GetName().Version.ToString(),
					["ServerTime"] = DateTime.UtcNow, ["TenantCode"] = TenantCode };
				return 200;
			}
			if (method == "GET" && path == "/api/system/groups/search")
			{
				answer = new JObject { ["LocationGroups"] = new JArray(OrganizationGroups), ["Page"] = 0, ["PageSize"] = 500, ["Total"] = OrganizationGroups.Count };
				return 200;
			}
			if (method == "GET" && path == "/api/mam/apps/search")
			{
				string bundleId = req.QueryString["bundleId"];
				var found = Apps.Values.Where(a => string.IsNullOrEmpty(bundleId) || (string)a["BundleId"] == bundleId).ToList();
				if (found.Count == 0)
					return 204;
				answer = new JObject { ["Application"] = new JArray(found), ["Page"] = 0, ["PageSize"] = 500, ["Total"] = found.Count };
				return 200;
			}
			if (method == "POST" && path == "/api/mam/blobs/uploadblob")
			{
				if (FindGroup(req.QueryString["organizationgroupid"]) == null)
				{
					answer = Error(400, "Organization group not found.");
					return 400;
				}
				var data = new MemoryStream();
				req.InputStream.CopyTo(data);
				int blobId = _nextId++;
				Blobs[blobId] = data.ToArray();
				answer = new JObject { ["Value"] = blobId };
				return 200;
			}
			if (method == "POST" && (path == "/api/mam/apps/internal/begininstall" || path == "/api/mam/apps/internal/application"))
			{
				var app = ReadJson(req);
				if (!int.TryParse((string)app["BlobId"], out int blob) || !Blobs.ContainsKey(blob))
				{
					answer = Error(400, "Blob not found.");
					return 400;
				}
				if (FindGroup((string)app["LocationGroupId"]) == null)
				{
					answer = Error(400, "Organization group not found.");
					return 400;
				}
				int id = _nextId++;
				app["Id"] = new JObject { ["Value"] = id };
				app["Uuid"] = Guid.NewGuid().ToString();
				app["Status"] = "Active";
				app["AssignmentStatus"] = "Unassigned";
				Apps[id] = app;
				answer = new JObject { ["Id"] = app["Id"], ["Uuid"] = app["Uuid"] };
				return 200;
			}
			if (path.StartsWith("/api/mam/apps/internal/") && int.TryParse(path.Substring(23), out int appId))
			{
				if (!Apps.TryGetValue(appId, out var app))
				{
					answer = Error(404, "Application not found.");
					return 404;
				}
				switch (method)
				{
					case "GET":
						answer = app;
						return 200;
					case "PUT":
						foreach (var p in ReadJson(req).Properties().Where(p => p.Name != "Id" && p.Name != "Uuid"))
							app[p.Name] = p.Value;
						answer = app;
						return 200;
					case "DELETE":
						Apps.Remove(appId);
						return 204;
				}
			}
			answer = Error(404, "No such resource: " + method + " " + path);
			return 404;
		}

		private JObject FindGroup(string id)
		{
			return OrganizationGroups.FirstOrDefault(g => (string)g["Id"]["Value"] == id || (string)g["GroupId"] == id);
		}

		private static JObject ReadJson(HttpListenerRequest req)
		{
			using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
				return JObject.Parse(reader.ReadToEnd());
		}

		private static JObject Error(int code, string message)
		{
			return new JObject { ["errorCode"] = code, ["message"] = message };
		}
	}
}
