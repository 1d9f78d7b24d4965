// Stand-in for Microsoft's cloud as the Intune library (001) and the UI's group list (006) reach it, behind ONE local
// HTTPS-intercepting proxy on loopback. The product keeps its fixed endpoints; with https_proxy=http://127.0.0.1:PORT
// (and no_proxy=127.0.0.1,localhost) a CONNECT to login.microsoftonline.com or graph.microsoft.com is answered here with
// TLS under a throwaway CA (made with openssl once per run, trusted for the current user with cert-sync --user) and served
// by the Azure AD sign-in stand-in (AzureAd.cs) and the Microsoft Graph stand-in (Graph.cs). Plain HTTP to the same port
// serves the Azure blob storage stand-in (Blob.cs). Everything is kept in memory.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Stubs.Cloud
{
    public partial class CloudStandIn : IDisposable
    {
        public const string LoginHost = "login.microsoftonline.com";
        public const string GraphHost = "graph.microsoft.com";

        static readonly object CertLock = new object();
        static X509Certificate2 _serverCertificate;

        readonly TcpListener _listener;
        readonly object _sync = new object();

        /// <param name="port">0 takes a free port.</param>
        public CloudStandIn(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get; private set; }

        /// <summary>The value for https_proxy.</summary>
        public string ProxyUrl => "http://127.0.0.1:" + Port;

        /// <summary>The throwaway CA (PEM) that signs the server certificate, e.g. for curl --cacert.</summary>
        public static string CaFile { get; private set; }

        /// <summary>Answers a request with 500 before it is served when it returns true for (method, path).</summary>
        public Func<string, string, bool> Refuse { get; set; }

        public void Start()
        {
            MakeCertificate();
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>Points this process's HTTPS at the stand-in (before its first HTTP use).</summary>
        public void SetProxyEnvironment()
        {
            Environment.SetEnvironmentVariable("https_proxy", ProxyUrl);
            Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1,localhost");
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        static void MakeCertificate()
        {
            lock (CertLock)
            {
                if (_serverCertificate != null)
                {
                    return;
                }
                var dir = Path.Combine(Path.GetTempPath(), "cloud-standin-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "server.ext"), $"subjectAltName=DNS:{LoginHost},DNS:{GraphHost}\nextendedKeyUsage=serverAuth\n");
                Run(dir, "openssl", $"req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=Cloud-stand-in-CA-{Guid.NewGuid():N} -keyout ca.key -out ca.pem");
                Run(dir, "openssl", $"req -newkey rsa:2048 -nodes -subj /CN={GraphHost} -keyout server.key -out server.csr");
                Run(dir, "openssl", "x509 -req -days 2 -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -extfile server.ext -out server.pem");
                Run(dir, "openssl", "pkcs12 -export -inkey server.key -in server.pem -out server.pfx -passout pass:cloud -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
                // The CA signs nothing more: without its key, trusting it lends nobody else a certificate.
                File.Delete(Path.Combine(dir, "ca.key"));
                Run(dir, "cert-sync", "--quiet --user ca.pem");
                // The certificate comes from the throwaway CA for the two hosts only, so a client
                // that does not trust that CA drops the tunnel, unlike the publicly trusted
                // certificates of the real hosts.
                _serverCertificate = new X509Certificate2(Path.Combine(dir, "server.pfx"), "cloud");
                CaFile = Path.Combine(dir, "ca.pem");
            }
        }

        static void Run(string dir, string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"{file} {arguments} failed: {error}{output.Result}");
                }
            }
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() =>
                {
                    using (client)
                    {
                        try
                        {
                            Serve(client.GetStream(), null);
                        }
                        catch (Exception)
                        {
                            // the client went away or refused the certificate
                        }
                    }
                }) { IsBackground = true }.Start();
            }
        }

        // One HTTP/1.1 connection: CONNECT opens the TLS tunnel, anything else is a request to serve.
        void Serve(Stream stream, string tlsHost)
        {
            while (true)
            {
                var requestLine = ReadLine(stream);
                if (string.IsNullOrEmpty(requestLine))
                {
                    return;
                }
                var parts = requestLine.Split(' ');
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var line = ReadLine(stream); !string.IsNullOrEmpty(line); line = ReadLine(stream))
                {
                    var colon = line.IndexOf(':');
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }

                if (parts[0] == "CONNECT")
                {
                    var host = parts[1].Split(':')[0];
                    if (tlsHost != null || (host != LoginHost && host != GraphHost))
                    {
                        Write(stream, new Reply(502, "text/plain", "The cloud stand-in serves only " + LoginHost + " and " + GraphHost));
                        return;
                    }
                    Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                    var tls = new SslStream(stream);
                    tls.AuthenticateAsServer(_serverCertificate, false, SslProtocols.Tls12, false);
                    Serve(tls, host);
                    return;
                }

                if (headers.TryGetValue("Expect", out var expect) && expect.StartsWith("100"))
                {
                    Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                }
                var body = ReadBody(stream, headers);
                var target = parts[1];
                var uri = target.StartsWith("/")
                    ? new Uri((tlsHost != null ? "https://" + tlsHost : "http://" + headers["Host"]) + target)
                    : new Uri(target);

                Write(stream, Dispatch(new Request(parts[0], uri, headers, body)));
                if (headers.TryGetValue("Connection", out var connection) && connection.Equals("close", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }

        Reply Dispatch(Request request)
        {
            lock (_sync)
            {
                if (Refuse != null && Refuse(request.Method, request.Path))
                {
                    // A refusal always comes back in Graph's error shape, even for a sign-in or
                    // blob request, whose real services answer errors in their own formats (AADSTS
                    // JSON, storage XML).
                    return GraphError(500, "InternalServerError", "The stand-in was told to refuse " + request.Method + " " + request.Path + ".");
                }
                try
                {
                    switch (request.Uri.Host)
                    {
                        case LoginHost:
                            return SignIn(request);
                        case GraphHost:
                            return Graph(request);
                        default:
                            return Blob(request);
                    }
                }
                catch (Exception e)
                {
                    // Any exception thrown while serving, such as unparsable JSON or XML or a
                    // missing query value, likewise becomes a Graph-shaped 400, whatever host the
                    // request went to.
                    return GraphError(400, "BadRequest", e.Message);
                }
            }
        }

        static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                bytes.Add((byte)b);
            }
            if (b < 0 && bytes.Count == 0)
            {
                return null;
            }
            return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        static byte[] ReadBody(Stream stream, Dictionary<string, string> headers)
        {
            if (headers.TryGetValue("Content-Length", out var length))
            {
                return ReadExactly(stream, int.Parse(length));
            }
            var body = new MemoryStream();
            if (headers.TryGetValue("Transfer-Encoding", out var encoding) && encoding.Contains("chunked"))
            {
                for (var size = ReadChunkSize(stream); size > 0; size = ReadChunkSize(stream))
                {
                    body.Write(ReadExactly(stream, size), 0, size);
                    ReadLine(stream);
                }
                while (!string.IsNullOrEmpty(ReadLine(stream)))
                {
                }
            }
            return body.ToArray();
        }

        static int ReadChunkSize(Stream stream)
        {
            return Convert.ToInt32(ReadLine(stream).Split(';')[0].Trim(), 16);
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new IOException("Connection closed inside a request body.");
                }
            }
            return buffer;
        }

        static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        static void Write(Stream stream, Reply reply)
        {
            // The reason phrase is the HttpStatusCode name, such as NotFound or BadRequest, not
            // the standard phrase with spaces that real servers send.
            var head = new StringBuilder($"HTTP/1.1 {reply.Status} {(HttpStatusCode)reply.Status}\r\nContent-Length: {reply.Body.Length}\r\n");
            if (reply.ContentType != null)
            {
                head.Append("Content-Type: ").Append(reply.ContentType).Append("\r\n");
            }
            foreach (var header in reply.Headers)
            {
                head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            }
            var bytes = Encoding.ASCII.GetBytes(head.Append("\r\n").ToString());
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(reply.Body, 0, reply.Body.Length);
            stream.Flush();
        }

        static Dictionary<string, string> ParseQuery(string query)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                var key = equals < 0 ? pair : pair.Substring(0, equals);
                var value = equals < 0 ? "" : pair.Substring(equals + 1);
                values[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            return values;
        }

        class Request
        {
            public Request(string method, Uri uri, Dictionary<string, string> headers, byte[] body)
            {
                Method = method;
                Uri = uri;
                Headers = headers;
                Body = body;
                Path = Uri.UnescapeDataString(uri.AbsolutePath);
                Query = ParseQuery(uri.Query);
            }

            public string Method { get; }
            public Uri Uri { get; }
            public string Path { get; }
            public Dictionary<string, string> Query { get; }
            public Dictionary<string, string> Headers { get; }
            public byte[] Body { get; }
            public string Text => Encoding.UTF8.GetString(Body).TrimStart('\uFEFF');
        }

        class Reply
        {
            public Reply(int status, string contentType = null, string body = "")
            {
                Status = status;
                ContentType = contentType;
                Body = Encoding.UTF8.GetBytes(body);
            }

            public int Status { get; }
            public string ContentType { get; }
            public byte[] Body { get; }
            public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        }

        static Reply Json(int status, JToken body)
        {
            return new Reply(status, "application/json", body.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
