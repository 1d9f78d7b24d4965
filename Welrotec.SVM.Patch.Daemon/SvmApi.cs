/*
 * Talks to the SVM server over HTTP: it authenticates with stored tokens, polls for patch tasks,
 * and reports task status and signed packages. Every request goes through RetryGetAsync or
 * RetryPostAsync into RetrySendAsync. That method retries 5xx responses and network errors with
 * growing random delays, re-authenticates once on a 401 and drops GZip once on a 400.
 * IDaemonConfig from the service provider supplies tokens, the GUID and the source, and receives
 * new tokens and poll overrides. The shared HttpClient holds the Authorization header, which
 * AuthenticateAsync switches to the temporary token, so later requests carry it.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Welrotec.SVM.Patch.Daemon.Serialization;
using Welrotec.SVM.Patch.Daemon.HttpClientExtensions;
using System.Net;
using System.IO;
using System.Text;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace Welrotec.SVM.Patch.Daemon
{
    internal class SvmApi : ISvmApi, IDisposable
    {
        /// <summary>
        /// Windows NetGetJoinInformation; on success it allocates the buffer returned in domain,
        /// which must be released with NetApiBufferFree.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int NetGetJoinInformation(string server, out IntPtr domain, out NetJoinStatus status);

        [DllImport("Netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// Mirrors the join states returned by NetGetJoinInformation; only NetSetupDomainName
        /// yields a domain name in GetJoinedDomain.
        /// </summary>
        public enum NetJoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }

        private readonly IDaemonConfig _settings;

        private const int ErrorSuccess = 0;

        private HttpClient _client;
        private readonly IServiceProvider _services;
        private readonly CancellationToken _cancelToken;

        /// <summary>
        /// Tags passed to IDaemonConfig.OverrideSvmPoll. RetryTag marks 5xx outcomes in
        /// RetrySendAsync, and DaemonDisabledTag marks success and a 401 during authentication.
        /// </summary>
        public const string RetryTag = "Server5xx";
        public const string DaemonDisabledTag = "ServerDisabled";
        /// <summary>
        /// Shared by all instances and used only to pick jittered backoff delays.
        /// </summary>
        private static Random _random = new Random();

        /// <summary>
        /// The backoff bounds are scaled by a factor that doubles after each failed attempt.
        /// MaxRetryCount is the total number of attempts, not the number of extra retries.
        /// </summary>
        public int MinBackoffMS { get; set; } = 350;
        public int MaxBackoffMS { get; set; } = 650;
        public int MaxRetryCount { get; set; } = 8;

        #region API URLS

        /// <summary>
        /// Relative to the client's BaseAddress. RetrySendAsync compares URLs against this exact
        /// string so a 401 from the auth call itself does not trigger re-authentication.
        /// </summary>
        public static string AuthApi => "/sccm/api/?action=manuallogin";

        /// <summary>
        /// Builds the polling query from the given values as they are. _dc is the current UTC tick
        /// count, so each call yields a different URL, and latest and manual_signing are appended
        /// only when true.
        /// </summary>
        public static string TasksApi(string token, string guid, bool latest, bool externalSigning, string source) =>
            $"/sccm/api/?action=patch_daemon" +
                $"&which=tasks&ui=svmpd&langroup=SCCM" +
                $"&ver={DaemonConsts.Version}" +
                $"&host={Environment.MachineName}" +
                $"&uid={token}" +
                $"&guid={guid}" +
                $"&_dc={DateTime.UtcNow.Ticks}&src={source}" +
                (latest ? "&latest=1" : "") +
                (externalSigning ? "&manual_signing=1" : "");

        /// <summary>
        /// Query for posting a task's result; used by UpdateTaskAsync.
        /// </summary>
        public static string TaskApi(string token, string taskId, string source) =>
            "/sccm/api/?action=patch_daemon" +
                "&which=result" +
                "&task_id=" + taskId +
                "&uid=" + token + "&src=" + source;

        /// <summary>
        /// Query for reporting a signed package; used by PackageSignedAsync.
        /// </summary>
        public static string PackageSignedApi(string token, string taskId) =>
            "/sccm/api/?action=patch_daemon" +
                "&which=package_signed" +
                "&task_id=" + taskId +
                "&uid=" + token;

        #endregion

        /// <summary>
        /// Gets the cancellation token, IDaemonConfig and an optional HttpMessageHandler from the
        /// provider. The config must be present because SvmApiUri is read at once. Because
        /// CancellationToken is a value type, a missing token makes the cast in GetService throw.
        /// </summary>
        public SvmApi(IServiceProvider services)
        {
            _services = services;
            _cancelToken = _services.GetService<CancellationToken>();
            _settings = services.GetService<IDaemonConfig>();

            // GetServiceAs returns null when no handler is registered, which leaves HttpClient on
            // its default handler.
            var handler = _services.GetServiceAs<HttpMessageHandler>();
            _client = (handler != null) ? new HttpClient(handler) : new HttpClient();
            _client.BaseAddress = _settings.SvmApiUri;
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Allow for non-trivial compression
            // https://developers.google.com/speed/articles/gzip
            // "We recommend you to use Content-Encoding: gzip as it is most widely supported"
            _client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip", 1.0));
            // gzip is preferred at quality 1.0; any other encoding is accepted at 0.5.
            _client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("*", 0.5));

            _client.DefaultRequestHeaders.Add("User-Agent", DaemonConsts.UserAgent);
        }

        /// <summary>
        /// Created lazily: the first read with no stored GUID generates one and saves the config,
        /// so later reads and later runs get the same value.
        /// </summary>
        private string MachineGuid
        {
            get
            {
                var guid = _settings.MachineGuid;
                if (String.IsNullOrWhiteSpace(guid))
                {
                    guid = Guid.NewGuid().ToString("D");
                    _settings.MachineGuid = guid;
                    _settings.Save();
                }
                return guid;
            }
        }

        /// <summary>
        /// True once a token is stored in config; RetrySendAsync re-authenticates on a 401 only
        /// when this holds.
        /// </summary>
        public bool IsAuthenticated =>
            !String.IsNullOrEmpty(_settings.SvmToken);

        /// <summary>
        /// Returns the domain name when the machine is domain-joined. It returns null for
        /// workgroup, unjoined or unknown states, an API error or an exception; each of these is
        /// only logged, never thrown.
        /// </summary>
        public static string GetJoinedDomain()
        {
            string ret = null;

            IntPtr pDomain = IntPtr.Zero;
            NetJoinStatus status = NetJoinStatus.NetSetupUnknownStatus;
            try
            {
                // Passing null as the server queries the local computer.
                int rval = NetGetJoinInformation(null, out pDomain, out status);
                if (rval != ErrorSuccess)
                {
                    DaemonLogger.Log.Trace(string.Format("Error determining whether computer is in a domain: {0}", rval));
                }
                else
                {
                    switch (status)
                    {
                        case NetJoinStatus.NetSetupUnjoined:
                        case NetJoinStatus.NetSetupWorkgroupName:
                            {
                                DaemonLogger.Log.Trace("Computer is not part of a domain");
                                break;
                            }
                        case NetJoinStatus.NetSetupDomainName:
                            {
                                // On Windows, PtrToStringAuto reads the buffer as Unicode,
                                // matching the import's CharSet.
                                ret = Marshal.PtrToStringAuto(pDomain);
                                DaemonLogger.Log.Trace("Domain Name is " + ret);
                                break;
                            }
                        default:
                            {
                                DaemonLogger.Log.Trace("Unable to determine whether computer is in a domain");
                                break;
                            }
                    }
                }
            }
            catch (Exception e)
            {
                DaemonLogger.Log.Trace("Error determining whether computer is in a domain: " + e.Message);
            }
            finally
            {
                // The buffer is freed in finally so it is released even when status handling or
                // logging throws.
                if (pDomain != IntPtr.Zero)
                {
                    NetApiBufferFree(pDomain);
                }
            }
            return ret;
        }

        /// <summary>
        /// Looks up this computer's account in the joined domain over LDAPS port 636 and returns
        /// its distinguished name. It returns null when the machine is not domain-joined, the
        /// account is not found, or any error occurs, so polling goes on without it.
        /// </summary>
        private string GetComputerDistinguishedName()
        {

            DaemonLogger.Log.Trace("Determining computer distinguished name");
            try
            {
                string ldapServer = GetJoinedDomain();
                if (!String.IsNullOrEmpty(ldapServer))
                {
                    using PrincipalContext domainContext = new PrincipalContext(ContextType.Domain, ldapServer + ":636", null, ContextOptions.Negotiate);
                    using ComputerPrincipal computerPrincipal = ComputerPrincipal.FindByIdentity(domainContext, Environment.MachineName);
                    if (computerPrincipal != null)
                    {
                        DaemonLogger.Log.DistiguishedName(computerPrincipal.DistinguishedName);
                        return computerPrincipal.DistinguishedName;
                    }
                }

            }
            catch (Exception e)
            {
                DaemonLogger.Log.Trace("Error Determining computer distinguished name: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Sends a GET through RetrySendAsync. A non-empty dn travels as a dn header, so a new
        /// HttpRequestMessage is built for every attempt, since one request message cannot be sent
        /// twice.
        /// </summary>
        private async Task<HttpResponseMessage> RetryGetAsync(string url, string dn)
        {
            DaemonLogger.Log.HttpRequest(url, HttpMethod.Get);
            // HttpRequestException is rethrown as SvmApiException; cancellation and other
            // exceptions pass through unchanged.
            try
            {
                if (!String.IsNullOrEmpty(dn))
                {
                    return await RetrySendAsync(url, u =>
                    {
                        HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, u);
                        requestMessage.Headers.Add("dn", dn);
                        return _client.SendAsync(requestMessage, _cancelToken);
                    });
                }
                else
                {
                    return await RetrySendAsync(url, u => _client.GetAsync(u, _cancelToken));
                }
            }
            catch (HttpRequestException e)
            {
                throw new SvmApiException("Error during GET", e);
            }
        }

        /// <summary>
        /// Posts data as JsonContent, creating new content for every attempt. Passing compress on
        /// lets RetrySendAsync fall back to uncompressed content on a 400.
        /// </summary>
        private async Task<HttpResponseMessage> RetryPostAsync<T>(string url, T data, DataCompression compress = DataCompression.None)
        {
            DaemonLogger.Log.HttpRequestData(url, HttpMethod.Post, data);
            try
            {
                return await RetrySendAsync(url, u => _client.PostAsync(u, new JsonContent(data, compress), _cancelToken), compress);
            }
            catch (HttpRequestException e)
            {
                throw new SvmApiException("Error during POST", e);
            }
        }


        /// <summary>
        /// Runs sendAsync up to MaxRetryCount times. Any status outside 500–599 ends the loop and
        /// is returned, even an error status. A 5xx response or an HttpRequestException leads to a
        /// delay and another attempt. After the last attempt the latest response is returned, or
        /// the exception is rethrown if no attempt produced a response. Because response keeps its
        /// value across attempts, a final attempt that throws after an earlier 5xx still returns
        /// that earlier response.
        /// </summary>
        private async Task<HttpResponseMessage> RetrySendAsync(string url, Func<string, Task<HttpResponseMessage>> sendAsync, DataCompression? compress = null)
        {
            // With the defaults 350/650 and 8 attempts, the delay after attempt 1 is drawn from
            // 350–649 ms, after attempt 2 from 700–1299 ms, and after attempt 3 from 1400–2599 ms.
            // After attempt 7 it is 22400–41599 ms, and no delay follows attempt 8.
            int retry_factor = 1;
            HttpResponseMessage response = null;
            for (var tries = 1; tries <= MaxRetryCount; tries++)
            {
                HttpRequestException httpException = null;
                int statusCode = 0;
                try
                {

                    response = await sendAsync(url);
                    // A 401 triggers one re-authentication and one resend within the same attempt.
                    // This happens only when a token is already stored and the request is not the
                    // auth call itself, so AuthenticateAsync cannot recurse through here. Its
                    // exceptions leave the loop uncaught.
                    if (response.StatusCode == HttpStatusCode.Unauthorized && IsAuthenticated &&
                        url != AuthApi)
                    {

                        DaemonLogger.Log.ApiAuthenticationExpired();
                        await AuthenticateAsync();
                        response.Dispose();
                        response = await sendAsync(url);

                    }

                    // DisableCompression is set through the JsonContent type, so it is shared
                    // beyond this request. Checking it here means this fallback runs at most once
                    // while it stays set.
                    if (response.StatusCode == HttpStatusCode.BadRequest &&
                        compress == DataCompression.GZip && !JsonContent.DisableCompression)
                    {
                        // Fall back to uncompressed on 400 Bad Request
                        DaemonLogger.Log.Trace("Disabling GZip compression");
                        JsonContent.DisableCompression = true;
                        response.Dispose();
                        response = await sendAsync(url);
                    }

                    // A 410 Gone passes the daemon version and DaemonConsts.SvmMaxPeriod to
                    // OverrideSvmPoll. The response still goes through the range check below and
                    // is returned.
                    if (response.StatusCode == HttpStatusCode.Gone)
                    {
                        _settings.OverrideSvmPoll(DaemonConsts.Version, DaemonConsts.SvmMaxPeriod);
                    }

                    // Only 500–599 counts as retryable; every other code, including 4xx, breaks
                    // out and is returned. Before breaking, a success calls OverrideSvmPoll with
                    // DaemonDisabledTag alone. Every non-5xx result calls it with RetryTag alone,
                    // unlike the last-attempt path, which also passes Svm5xxPollDelay.
                    statusCode = (int)response.StatusCode;
                    if (statusCode < 500 || statusCode >= 600)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            _settings.OverrideSvmPoll(DaemonDisabledTag);
                        }
                        _settings.OverrideSvmPoll(RetryTag);
                        break;
                    }
                }
                catch (HttpRequestException e)
                {
                    httpException = e;
                }

                // Not the last attempt, so wait and try again. Cancelling the token ends the wait
                // with an exception.
                if (tries < MaxRetryCount)
                {
                    var delay = _random.Next(MinBackoffMS * retry_factor, MaxBackoffMS * retry_factor);
                    retry_factor *= 2;
                    DaemonLogger.Log.ApiFailedRetry(response, httpException, url, delay);
                    await Task.Delay(delay, _cancelToken);
                }
                else
                {
                    // Last attempt: records the 5xx poll delay through a new config lookup, then
                    // either returns the last response below or rethrows the network error.
                    DaemonLogger.Log.ApiFailedLastRetry(response, httpException, url);
                    _services.GetService<IDaemonConfig>()
                        .OverrideSvmPoll(RetryTag, DaemonConsts.Svm5xxPollDelay);
                    if (response == null)
                    {
                        throw httpException;
                    }
                }
                httpException = null;
            }

            DaemonLogger.Log.HttpResponse(response);
            return response;
        }

        /// <summary>
        /// ISvmApi entry point; uses only the stored tokens.
        /// </summary>
        public Task<AuthResponse> AuthenticateAsync()
        {
            return AuthenticateAsync(null, null);
        }
        /// <summary>
        /// Sends an AuthRequest with the machine GUID and daemon name to AuthApi. It authorises
        /// with the refresh token when one is present, otherwise with the account token; the
        /// arguments can override either. On success it saves the returned refresh token, temp
        /// token and daemon id, and the temp token becomes the client's Authorization header. A
        /// non-success status, or a reply missing either token, throws
        /// SvmApiAuthenticationException.
        /// </summary>
        public async Task<AuthResponse> AuthenticateAsync(string overrideAccountToken = null, string overrideRefreshToken = null)
        {
            var Log = DaemonLogger.Log;

            _cancelToken.ThrowIfCancellationRequested();

            // An empty override string is not null, so it replaces the stored token instead of
            // falling back to it.
            var accountToken = overrideAccountToken ?? _settings.AccountToken;
            var refreshToken = overrideRefreshToken ?? _settings.RefreshToken;

            if (String.IsNullOrWhiteSpace(accountToken) && String.IsNullOrWhiteSpace(refreshToken))
            {
                Log.ApiAuthenticationFailed(0, "No RefreshToken or AccountAuthToken");
                throw new SvmApiAuthenticationException("No RefreshToken or AccountAuthToken");
            }

            // Example: an empty refreshToken with an accountToken set sends the account token;
            // with both set, the refresh token is sent.
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Token", String.IsNullOrWhiteSpace(refreshToken) ? accountToken : refreshToken);

            using (var response = await RetryPostAsync(AuthApi,
                new AuthRequest(MachineGuid, _settings.DaemonName)))
            {
                if (!response.IsSuccessStatusCode)
                {
                    Log.ApiAuthenticationFailed((int)response.StatusCode, response.ReasonPhrase);

                    // A rejected login sets the disabled poll delay and its maximum before
                    // throwing.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _settings.OverrideSvmPoll(DaemonDisabledTag,
                            DaemonConsts.SvmDisabledPollDelay,
                            DaemonConsts.SvmDisabledPollDelayMax);
                    }

                    throw new SvmApiAuthenticationException(response.ReasonPhrase);
                }

                var auth = await response.ReadObjectAsync<AuthResponse>();
                if (String.IsNullOrWhiteSpace(auth.RefreshToken) || String.IsNullOrWhiteSpace(auth.TempToken))
                {
                    Log.ApiAuthenticationFailed((int)response.StatusCode, "Missing Tokens");
                    throw new SvmApiAuthenticationException("Missing Tokens");
                }

                // Saved before the header switch, so the new refresh token is kept even if later
                // requests fail.
                _settings.RefreshToken = auth.RefreshToken;
                _settings.TempToken = auth.TempToken;
                _settings.DaemonId = auth.DaemonId;
                _settings.Save();

                Log.ApiAuthenticated(_settings.DaemonId ?? "unspecified");

                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    "Token", auth.TempToken);

                return auth;
            }
        }

        /// <summary>
        /// Set when the server answers with error -2. Once set, every GetTasksAsync call on this
        /// instance fails at once without contacting the server.
        /// </summary>
        private bool _obsoleteDaemon { get; set; }

        public async Task<TasksResponse> GetTasksAsync()
        {
            _cancelToken.ThrowIfCancellationRequested();

            if (_obsoleteDaemon)
            {
                await Task.Yield();
                throw new SvmApiException("This daemon version " + DaemonConsts.Version +
                    " is not supported, please upgrade to latest version available.");
            }

            // Create URL for polling
            string url = TasksApi(_settings.SvmToken,
                MachineGuid,
                _settings.LatestPatches,
                _settings.GetExternalSigning(),
                _settings.DistributionSource);

            // The distinguished name is looked up on every poll, which means a domain query each
            // time when the machine is domain-joined. A null name sends the request without the dn
            // header.
            using (var response = await RetryGetAsync(url, GetComputerDistinguishedName()))
            {
                await response.VerifyStatus(url);

                var msg = await response.ReadObjectAsync<TasksResponse>();
                if (!msg.Success)
                {
                    // -2 is the only error code given a meaning here; every failure throws with
                    // the server's code and message.
                    if (msg.Error == -2)
                    {
                        // Obsolete daemon, see above
                        _obsoleteDaemon = true;
                    }
                    throw new SvmApiException(String.Format(
                        "Error during CHECK-IN: ({0}) {1}", msg.Error, msg.Message));
                }

                DaemonLogger.Log.TaskFetched(msg.Tasks.Count);

                return msg;
            }
        }

        /// <summary>
        /// Status-only update: sends null data without compression.
        /// </summary>
        public Task UpdateTaskAsync(TaskResponse task, DaemonTaskStatus status, string reason = null)
        {
            return UpdateTaskAsync<object>(task, status, null,
                DataCompression.None, reason);
        }

        /// <summary>
        /// Posts a TaskUpdateRequest with the status, data, reason and the task's type to the
        /// result URL. Data is GZip-compressed by default, and RetrySendAsync falls back to plain
        /// JSON on a 400.
        /// </summary>
        public async Task UpdateTaskAsync<T>(TaskResponse task, DaemonTaskStatus status,
            T data, DataCompression compress = DataCompression.GZip, string reason = null)
        {
            {
                DaemonLogger.Log.Trace($"UpdateTaskAsync {task.TaskId}, {status}, {data}");
            }

            _cancelToken.ThrowIfCancellationRequested();

            var source = _settings.DistributionSource;
            var url = TaskApi(_settings.SvmToken, task.TaskId, source);
            var req = new TaskUpdateRequest<T>
            {
                Status = status,
                Data = data,
                Reason = reason,
                TaskType = task.TaskType,
            };

            using (var response = await RetryPostAsync(url, req, compress))
                await response.VerifyStatus(url);
        }

        /// <summary>
        /// Reports a signed file's id and path for its task, then tells IFileSigner that the server
        /// was notified. If the post or the status check throws, ServerNotified is not called.
        /// </summary>
        public async Task PackageSignedAsync(ISignedFile info)
        {
            var url = PackageSignedApi(_settings.SvmToken, info.TaskId);

            using (var response = await RetryPostAsync(url, new { id = info.Id, path=info.Path }))
                await response.VerifyStatus(url);

            _services.GetService<IFileSigner>().ServerNotified(info);
        }

        /// <summary>
        /// Disposes the HttpClient; the instance cannot send requests afterwards.
        /// </summary>
        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
