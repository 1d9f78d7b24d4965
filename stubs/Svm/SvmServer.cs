// Stands in for the SVM server's daemon API (/sccm/api/): login (action=manuallogin), check-in (which=tasks),
// task results (which=result) and signed-package notices (which=package_signed), on local HTTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Svm
{
	/// <summary>
	/// Fake daemon API on a free loopback port, served one request at a time by a background
	/// thread, with every token, queue and result list guarded by _lock. Logging in with an added
	/// account token mints a new daemon id, while a known refresh token keeps its own id; either
	/// way a fresh refresh and temp token come back. Every other call needs action=patch_daemon and
	/// a known temp token. A check-in returns the queued tasks that have no posted result yet,
	/// unless AnswerNextCheckIn set a one-shot reply, and each posted result wakes WaitForResult.
	/// </summary>
	public class SvmServer : IDisposable
	{
		readonly HttpListener _listener = new HttpListener();
		readonly object _lock = new object();
		readonly HashSet<string> _accountTokens = new HashSet<string>();
		readonly Dictionary<string, string> _refreshTokens = new Dictionary<string, string>(); // refresh token → daemon id
		readonly HashSet<string> _tempTokens = new HashSet<string>();
		readonly List<JObject> _queued = new List<JObject>();
		int? _nextStatus;
		string _nextBody;

		public Uri Url { get; }
		/// <summary>Task results as posted: (task_id, body).</summary>
		public List<KeyValuePair<string, JObject>> Results { get; } = new List<KeyValuePair<string, JObject>>();
		/// <summary>package_signed notices as posted: (task_id, body).</summary>
		public List<KeyValuePair<string, JObject>> PackagesSigned { get; } = new List<KeyValuePair<string, JObject>>();
		/// <summary>One line per request handled, when set.</summary>
		public TextWriter Log { get; set; }

		public SvmServer()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Url = new Uri($"http://127.0.0.1:{port}/");
			_listener.Prefixes.Add(Url.ToString());
			_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void AddAccountToken(string token)
		{
			lock (_lock) _accountTokens.Add(token);
		}

		/// <summary>Queues tasks: one task object, an array of them, or a check-in reply with "tasks".</summary>
		public void QueueTasks(string json)
		{
			var token = JToken.Parse(json);
			var tasks = token is JArray a ? a : token["tasks"] is JArray t ? t : new JArray(token);
			lock (_lock) _queued.AddRange(tasks.Cast<JObject>());
		}

		/// <summary>The next authenticated check-in answers this status (and body) once.</summary>
		public void AnswerNextCheckIn(int status, string body = null)
		{
			lock (_lock) { _nextStatus = status; _nextBody = body; }
		}

		/// <summary>Waits until a result for the task has been posted; null on timeout.</summary>
		public JObject WaitForResult(string taskId, TimeSpan timeout)
		{
			var end = DateTime.UtcNow + timeout;
			lock (_lock)
			{
				while (true)
				{
					var r = Results.FirstOrDefault(p => p.Key == taskId);
					if (r.Value != null) return r.Value;
					var left = end - DateTime.UtcNow;
					if (left <= TimeSpan.Zero || !Monitor.Wait(_lock, left)) return null;
				}
			}
		}

		void Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = _listener.GetContext(); }
				catch (Exception) { return; }
				try { Handle(ctx); }
				catch (Exception ex)
				{
					try { Reply(ctx, 500, new { success = false, error = -1, message = ex.Message }); }
					catch (Exception) { } // the response was already sent
				}
			}
		}

		void Handle(HttpListenerContext ctx)
		{
			var q = ctx.Request.QueryString;
			var auth = ctx.Request.Headers["Authorization"] ?? "";
			var token = auth.StartsWith("Token ") ? auth.Substring(6).Trim() : null;
			Log?.WriteLine($"SVM {ctx.Request.HttpMethod} action={q["action"]} which={q["which"]} task_id={q["task_id"]}");
			lock (_lock)
			{
				if (q["action"] == "manuallogin")
				{
					string daemonId;
					if (token != null && _accountTokens.Contains(token))
						daemonId = NewToken();
					else if (token == null || !_refreshTokens.TryGetValue(token, out daemonId))
					{
						Reply(ctx, 401, new { success = false, message = "unknown token" });
						return;
					}
					var refresh = NewToken();
					var temp = NewToken();
					_refreshTokens[refresh] = daemonId;
					_tempTokens.Add(temp);
					Reply(ctx, 200, new { refresh_token = refresh, temp_token = temp, daemon_id = daemonId });
					return;
				}
				if (q["action"] != "patch_daemon" || token == null || !_tempTokens.Contains(token))
				{
					Reply(ctx, 401, new { success = false, message = "not logged in" });
					return;
				}
				switch (q["which"])
				{
					case "tasks":
						if (_nextStatus is int status)
						{
							_nextStatus = null;
							Reply(ctx, status, _nextBody ?? "{}");
							return;
						}
						var done = new HashSet<string>(Results.Select(r => r.Key));
						var tasks = _queued.Where(t => !done.Contains((string)t["task_id"])).ToList();
						Reply(ctx, 200, new { success = true, error = 0, message = "", tasks });
						return;
					case "result":
						Results.Add(new KeyValuePair<string, JObject>(q["task_id"], ReadBody(ctx.Request)));
						Log?.WriteLine($"SVM result for task {q["task_id"]}: {Results.Last().Value.ToString(Formatting.None)}");
						Monitor.PulseAll(_lock);
						break;
					case "package_signed":
						PackagesSigned.Add(new KeyValuePair<string, JObject>(q["task_id"], ReadBody(ctx.Request)));
						break;
					default:
						Reply(ctx, 400, new { success = false, message = "unknown request" });
						return;
				}
				Reply(ctx, 200, new { success = true });
			}
		}

		static string NewToken() => Guid.NewGuid().ToString("N");

		static JObject ReadBody(HttpListenerRequest request)
		{
			Stream body = request.InputStream;
			if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
				body = new GZipStream(body, CompressionMode.Decompress);
			using (var reader = new StreamReader(body, Encoding.UTF8))
				return JObject.Parse(reader.ReadToEnd());
		}

		static void Reply(HttpListenerContext ctx, int status, object body)
		{
			var bytes = Encoding.UTF8.GetBytes(body as string ?? JsonConvert.SerializeObject(body));
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = "application/json";
			ctx.Response.ContentLength64 = bytes.Length;
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.Close();
		}

		public void Dispose() => _listener.Close();
	}
}
