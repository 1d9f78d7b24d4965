/*
 * Routes the daemon's diagnostic messages through one event source, so each message has a fixed
 * event ID, level and format string declared next to the method that writes it. Callers use the
 * static Log instance and call a method named for the situation. Simple methods pass their
 * arguments straight to WriteEvent. The [NonEvent] overloads first reduce an exception, HTTP
 * response or object to strings and numbers, then call a private event method. Exceptions all go
 * through LogException, which unwraps wrapper exceptions, writes one message event per underlying
 * exception and can add one stack-trace event per link of its inner-exception chain. Event IDs are
 * grouped by hundreds, from configuration up to remote application management.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using Welrotec.SVM.Patch.Daemon.Serialization;
using Microsoft.UpdateServices.Administration;
using Newtonsoft.Json;

namespace Welrotec.SVM.Patch.Daemon
{
    /// <summary>
    /// This logger serves two purposes. First, a single place to collect all the logging in the program,
    /// so that there are not oodles of formatting strings sprinkled about, which is very difficult to
    /// maintain. Second, it makes it hard to forget to include an EventId and harder to provide duplicates.
    /// 
    /// The convention used is that most (public) event methods say exactly what they log. However, there 
    /// are some non-event methods that resolve complicated objects into single messages; these are kind 
    /// of strange, but the resulting messages contain more details.
    /// 
    /// </summary>
    [EventSource(Name = "Welrotec-SVM-Patch-Daemon")]
    public sealed class DaemonLogger : EventSource
    {
        /// <summary>
        /// The instance every caller writes through. Because the constructor is private, this field
        /// holds the only instance the class creates.
        /// </summary>
        public static DaemonLogger Log = new DaemonLogger();

        /// <summary>
        /// Passing true selects the base constructor whose flag makes errors while writing events
        /// raise exceptions instead of being ignored.
        /// </summary>
        private DaemonLogger() : base(true)
        { }

        /// <summary>
        /// Calls to this method are dropped at compile time unless the calling build defines DEBUG,
        /// and their argument expressions are then not evaluated. No Level is set, so the event
        /// uses the attribute's default Informational level despite the DEBUG prefix.
        /// </summary>
        [Conditional("DEBUG")]
        [Event(11, Message = "DEBUG: {0}")]
        public void Debug(string message)
        {
            // The ID passed to WriteEvent must equal the ID in the Event attribute, and the
            // arguments must follow the method's parameter order. The same holds for every event
            // method below, and changing one side without the other breaks that event's
            // definition.
            WriteEvent(11, message);
        }
        /// <summary>
        /// Same compile-time removal as Debug, but keyed on the TRACE symbol. It is written at
        /// Verbose, so only listeners enabled for the most detailed level receive it.
        /// </summary>
        [Conditional("TRACE")]
        [Event(12, Message = "TRACE: {0}", Level = EventLevel.Verbose)]
        public void Trace(string message)
        {
            WriteEvent(12, message);
        }

        /// <summary>
        /// IDs in the 100s cover start and stop, configuration loading, service commands and
        /// general exceptions. Events with no Level, like this one, are written at Informational.
        /// </summary>
        [Event(101, Message = "Welrotec SVM Patch Daemon {0}: Initializing")]
        public void ConfigStart(string version)
        {
            WriteEvent(101, version);
        }
        [Event(102, Message = "Welrotec SVM Patch Daemon {0}: Terminating")]
        public void ConfigEnd(string version)
        {
            WriteEvent(102, version);
        }
        [Event(103, Message = "Configuration Error: {0}", Level = EventLevel.Error)]
        public void ConfigError(string message)
        {
            WriteEvent(103, message);
        }
        [Event(104, Message = "Configuration parameter {0} value '{1}': out of range. Using {2} instead.", Level = EventLevel.Warning)]
        public void ConfigOutOfRange(string name, string requestedValue, string actualValue)
        {
            WriteEvent(104, name, requestedValue, actualValue);
        }
        /// <summary>
        /// The service-command events (105, 106, 117, 118, 120, 121) carry no payload, so
        /// WriteEvent gets the ID alone.
        /// </summary>
        [Event(105, Message = "Logging enabled by service command.")]
        public void ServiceLoggingEnabled()
        {
            WriteEvent(105);
        }
        [Event(106, Message = "Logging disabled by service command.")]
        public void ServiceLoggingDisabled()
        {
            WriteEvent(106);
        }
        [Event(107, Message = "Couldn't load {0} value '{1}' as {2}", Level = EventLevel.Error)]
        public void ConfigLoadError(string propName, string propValue, string propType)
        {
            WriteEvent(107, propName, propValue, propType);
        }
        [Event(108, Message = "Couldn't load {0} value '{1}' as {2}; using default '{3}' instead.", Level = EventLevel.Error)]
        public void ConfigLoadWarning(string propName, string propValue, string propType, string propDefault)
        {
            WriteEvent(108, propName, propValue, propType, propDefault);
        }
        [Event(109, Message = "Upgraded from version {0} to {1}. Returning to poll period {2}.")]
        public void UpgradedVersion(String oldVersion, String newVersion, string pollPeriod)
        {
            WriteEvent(109, oldVersion, newVersion, pollPeriod);
        }
        /// <summary>
        /// Two Int32 arguments match a typed WriteEvent overload, so the counts are recorded as
        /// numbers. For example, count 40 and missing 2 read "Loaded file cache with 40 files (2
        /// missing)".
        /// </summary>
        [Event(113, Message = "Loaded file cache with {0} files ({1} missing)", Level = EventLevel.Verbose)]
        public void LoadedFileCache(Int32 count, Int32 missing)
        {
            WriteEvent(113, count, missing);
        }
        /// <summary>
        /// Public entry for exceptions that were not otherwise handled. LogException writes the
        /// message through private Critical event 114 and, unless logStackTrace is false, adds
        /// Verbose stack-trace events for the exception and each inner exception.
        /// </summary>
        [NonEvent]
        public void UnhandledException(Exception ex, Boolean logStackTrace = true)
        {
            LogException(
                ex: ex,
                logMessage: (string message) => UnhandledException(message),
                logStackTrace: logStackTrace);
        }
        /// <summary>
        /// Being private, it is reached only through the Exception overload above, which supplies
        /// the already-unwrapped message text.
        /// </summary>
        [Event(114, Message = "Unhandled exception: {0}", Level = EventLevel.Critical)]
        private void UnhandledException(string message)
        {
            WriteEvent(114, message);
        }
        /// <summary>
        /// LogException writes this once per link of an exception's inner chain: nestingLevel 0 is
        /// the exception itself, 1 its InnerException, and so on. Because it is Verbose, a listener
        /// enabled only at Error or Critical gets the message event but not these traces.
        /// </summary>
        [Event(115, Message = "--- Stack Trace Begins ({0}) ---\n{1}: {2}\n{3}\n--- Stack Trace Ends ---", Level = EventLevel.Verbose)]
        private void StackTrace(int nestingLevel, string exceptionType, string message, string stackTrace)
        {
            WriteEvent(115, nestingLevel, exceptionType, message, stackTrace);
        }
        [Event(116, Message = "Poll interval set to {0} seconds")]
        internal void PollIntervalUpdated(Int32 newInterval)
        {
            WriteEvent(116, newInterval);
        }
        [Event(117, Message = "Immediate poll requested")]
        public void ServicePollTasksNow()
        {
            WriteEvent(117);
        }
        [Event(118, Message = "Configuration reload requested")]
        public void ServiceReloadConfig()
        {
            WriteEvent(118);
        }
        [Event(119, Message = "--- Configuration Begins - {0} ---\n{1}\n--- Configuration Ends - {0} ---", Level = EventLevel.Verbose)]
        public void DumpConfiguration(String version, String config)
        {
            WriteEvent(119, version, config);
        }
        [Event(120, Message = "File cache clear requested")]
        public void ServiceClearCache()
        {
            WriteEvent(120);
        }
        [Event(121, Message = "Task queue flush requested")]
        public void ServiceFlushTasks()
        {
            WriteEvent(121);
        }
        /// <summary>
        /// Same flow as UnhandledException, but the message goes out as Warning event 122 instead
        /// of Critical event 114.
        /// </summary>
        [NonEvent]
        public void IgnoredException(Exception ex, Boolean logStackTrace = true)
        {
            LogException(
                ex: ex,
                logMessage: (string message) => IgnoredException(message),
                logStackTrace: logStackTrace);
        }
        [Event(122, Message = "Ignored exception: {0}", Level = EventLevel.Warning)]
        private void IgnoredException(string message)
        {
            WriteEvent(122, message);
        }

        /// <summary>
        /// IDs in the 200s cover API authentication, request retries, and tracing of HTTP requests,
        /// responses and bodies.
        /// </summary>
        [Event(201, Message = "Authenticated with API. Daemon ID {0}")]
        public void ApiAuthenticated(string daemonId)
        {
            WriteEvent(201, daemonId);
        }
        [Event(202, Message = "Failure authenticating with server.\nHTTP Status: {0}\nMessage: {1}", Level = EventLevel.Critical)]
        public void ApiAuthenticationFailed(Int32 statusCode, string reasonPhrase)
        {
            WriteEvent(202, statusCode, reasonPhrase);
        }
        /// <summary>
        /// Picks the event from what went wrong. A non-null exception is unwrapped by LogException
        /// into Warning event 210, with stack traces since the default logStackTrace applies.
        /// Otherwise the response's numeric status goes to event 203. The response may be null only
        /// when ex is set, because the else branch dereferences it.
        /// </summary>
        [NonEvent]
        public void ApiFailedRetry(
            HttpResponseMessage response,
            Exception ex,
            string absolutePath,
            Int32 backoffMS)
        {
            if (ex != null)
            {
                LogException(
                    ex: ex,
                    logMessage: (string message) => ApiExceptionRetry(backoffMS, absolutePath, message));
            }
            else
            {
                // HttpStatusCode is cast to Int32 for the event field; for example,
                // HttpStatusCode.ServiceUnavailable is written as 503.
                ApiFailedRetry((Int32)response.StatusCode, absolutePath, backoffMS);
            }
        }
        [Event(203, Message = "Server returned status {0} for request {1}. Will retry in {2} ms.", Level = EventLevel.Warning)]
        private void ApiFailedRetry(Int32 status, string absolutePath, Int32 backoffMS)
        {
            WriteEvent(203, status, absolutePath, backoffMS);
        }
        /// <summary>
        /// Final-attempt counterpart of ApiFailedRetry. It makes the same exception-or-status
        /// choice, but routes to Critical events 211 or 204 and passes no backoff value.
        /// </summary>
        [NonEvent]
        public void ApiFailedLastRetry(HttpResponseMessage response, Exception ex, string absolutePath)
        {
            if (ex != null)
            {
                LogException(
                    ex: ex,
                    logMessage: (string message) => ApiExceptionLastRetry(absolutePath, message));
            }
            else
            {
                ApiFailedLastRetry((Int32)response.StatusCode, absolutePath);
            }
        }
        [Event(204, Message = "Server returned status {0} for request {1}. No more retries.", Level = EventLevel.Critical)]
        private void ApiFailedLastRetry(Int32 status, string absolutePath)
        {
            WriteEvent(204, status, absolutePath);
        }
        /// <summary>
        /// Exceptions raised while tasks are processed become Error event 205, with stack-trace
        /// events by default.
        /// </summary>
        [NonEvent]
        public void ApiFailedDuringTasks(Exception ex)
        {
            LogException(
                ex: ex,
                logMessage: (string message) => ApiFailedDuringTasks(message));
        }
        [Event(205, Message = "SVM API failed while processing tasks: {0}", Level = EventLevel.Error)]
        private void ApiFailedDuringTasks(string message)
        {
            WriteEvent(205, message);
        }
        [Event(206, Message = "SVM API returned status 401; attempting to reauthenticate.", Level = EventLevel.Verbose)]
        public void ApiAuthenticationExpired()
        {
            WriteEvent(206);
        }
        /// <summary>
        /// Turns the HttpMethod into its text, e.g. HttpMethod.Get becomes "GET", before writing
        /// Verbose event 207. The private overload takes the method first and the url second.
        /// </summary>
        [NonEvent]
        public void HttpRequest(
            string url,
            HttpMethod method)
        {
            HttpRequest(method.ToString(), url);
        }
        /// <summary>
        /// Writes two events in order: the request line (207), then the data serialized to JSON
        /// with Newtonsoft (212). The data event is tagged with the method name, e.g. "[POST data]:
        /// {...}". A null data value serializes to the text null.
        /// </summary>
        [NonEvent]
        public void HttpRequestData<T>(
            string url,
            HttpMethod method,
            T data)
        {
            HttpRequest(method.ToString(), url);
            HttpContent(JsonConvert.SerializeObject(data), method);
        }
        [Event(207, Message = "Request [{0}]: {1}", Level = EventLevel.Verbose)]
        private void HttpRequest(
            string method,
            string url)
        {
            WriteEvent(207, method, url);
        }
        /// <summary>
        /// Records the numeric status and reason phrase of an HttpClient response; response must
        /// not be null.
        /// </summary>
        [NonEvent]
        public void HttpResponse(HttpResponseMessage response)
        {
            HttpResponse((Int32)response.StatusCode, response.ReasonPhrase);
        } 
        [Event(208, Message = "Response {0}: {1}", Level = EventLevel.Verbose)]
        private void HttpResponse(
            Int32 statusCode,
            string reason)
        {
            WriteEvent(208, statusCode, reason);
        }
        /// <summary>
        /// The parameter is named stackTrace here rather than logStackTrace, but it feeds the same
        /// LogException switch.
        /// </summary>
        [NonEvent]
        public void HttpException(Exception ex, Boolean stackTrace = true)
        {
            LogException(
                ex: ex,
                logMessage: (string message) => HttpException(message),
                logStackTrace: stackTrace);
        }
        [Event(209, Message = "Exception during http request: {0}", Level = EventLevel.Error)]
        private void HttpException(string message)
        {
            WriteEvent(209, message);
        }
        /// <summary>
        /// The template reads the path ({1}) before the backoff ({0}), while the payload order
        /// stays backoffMS, absolutePath, exception.
        /// </summary>
        [Event(210, Message = "Exception during request {1} (retry in {0} ms): {2}", Level = EventLevel.Warning)]
        private void ApiExceptionRetry(Int32 backoffMS, string absolutePath, string exception)
        {
            WriteEvent(210, backoffMS, absolutePath, exception);
        }
        [Event(211, Message = "Exception during request {0} (no more retries): {1}", Level = EventLevel.Critical)]
        private void ApiExceptionLastRetry(string absolutePath, string exception)
        {
            WriteEvent(211, absolutePath, exception);
        }
        /// <summary>
        /// A null method marks the data as a response body. HttpContent(body) logs "[response
        /// data]: body", while HttpContent(body, HttpMethod.Put) logs "[PUT data]: body".
        /// </summary>
        [NonEvent]
        public void HttpContent(string data, HttpMethod method = null)
        {
            // The conditional yields a string, so this binds to the private (tag, data) overload
            // instead of calling itself. Note the argument order flips: the tag comes first there,
            // the data first here.
            HttpContent(method == null ? "response" : method.ToString(), data);
        }
        [Event(212, Message = "[{0} data]: {1}", Level = EventLevel.Verbose)]
        private void HttpContent(string tag, string data)
        {
            WriteEvent(212, tag, data);
        }
        [Event(213, Message = "This daemon is obsolete. Install at least version {0} to resume operations.", Level = EventLevel.Error)]
        public void DaemonObsolete(string needVersion)
        {
            WriteEvent(213, needVersion);
        }
        /// <summary>
        /// The template names the package id and revision before the server, which is the first
        /// payload value ({0}).
        /// </summary>
        [Event(214, Message = "Package {1},{2} not found on server {0}.", Level = EventLevel.Warning)]
        internal void PackageNotFound(string serverName, string packageId, Int32 packageRevision)
        {
            WriteEvent(214, serverName, packageId, packageRevision);
        }
        [Event(215, Message = "Deleted old package : {0} ({1})")]
        public void DeletedOldPackage(string packageTitle, string packageId)
        {
            WriteEvent(215, packageTitle, packageId);
        }
        [Event(216, Message = "Distiguished Name is {0}")]
        public void DistiguishedName(string distiguishedName)
        {
            WriteEvent(216, distiguishedName);
        }
        /// <summary>
        /// Counterpart of HttpResponse for the older System.Net.HttpWebResponse type. It writes the
        /// same message text but under its own ID 217, so a consumer filtering on 208 does not see
        /// these.
        /// </summary>
        [NonEvent]
        public void HttpWebResponse(System.Net.HttpWebResponse response)
        {
            HttpWebResponse((Int32)response.StatusCode, response.StatusDescription);
        }
        [Event(217, Message = "Response {0}: {1}", Level = EventLevel.Verbose)]
        private void HttpWebResponse(
            Int32 statusCode,
            string reason)
        {
            WriteEvent(217, statusCode, reason);
        }

        /// <summary>
        /// IDs in the 300s trace fetched tasks and the outcome of running each one.
        /// </summary>
        [Event(301, Message = "Fetched {0} tasks.", Level = EventLevel.Verbose)]
        public void TaskFetched(Int32 count)
        {
            WriteEvent(301, count);
        }
        [Event(302, Message = "Task type {1} unknown. (id: {0})", Level = EventLevel.Warning)]
        public void TaskUnknown(string taskId, string taskType)
        {
            WriteEvent(302, taskId, taskType);
        }
        /// <summary>
        /// No typed WriteEvent overload takes a string plus this type, so the call goes through the
        /// params object[] overload. The template shows the type ({1}) before the id ({0}).
        /// </summary>
        [Event(303, Message = "Running task of type {1}. (id: {0})", Level = EventLevel.Verbose)]
        public void TaskExecuting(string taskId, TaskType taskType)
        {
            WriteEvent(303, taskId, taskType);
        }
        [Event(304, Message = "Completed task with status {1}. (id: {0})", Level = EventLevel.Verbose)]
        public void TaskComplete(string taskId, DaemonTaskStatus status)
        {
            WriteEvent(304, taskId, status);
        }
        /// <summary>
        /// Failures go out as Warning 305 and faults as Critical 306. Both attach the task id to
        /// every message event LogException writes, so an AggregateException with three inner
        /// exceptions yields three events carrying the same id.
        /// </summary>
        [NonEvent]
        public void TaskFailed(string taskId, Exception ex)
        {
            LogException(
                ex: ex,
                logMessage: (string message) => TaskFailed(taskId, message));
        }
        [Event(305, Message = "Task execution failed (id: {0}): {1}", Level = EventLevel.Warning)]
        private void TaskFailed(string taskId, string message)
        {
            WriteEvent(305, taskId, message);
        }
        [NonEvent]
        public void TaskFaulted(string taskId, Exception ex)
        {
            LogException(
                ex: ex,
                logMessage: (string message) => TaskFaulted(taskId, message));
        }
        [Event(306, Message = "Task execution faulted (id: {0}): {1}", Level = EventLevel.Critical)]
        private void TaskFaulted(string taskId, string message)
        {
            WriteEvent(306, taskId, message);
        }
        [NonEvent]
        public void TaskGarbled(string taskId, Exception ex)
        {
            LogException(
                ex: ex,
                logMessage: (string message) => TaskGarbled(taskId, message));
        }
        /// <summary>
        /// Unlike most event methods behind a NonEvent wrapper, this string overload is public, so
        /// a malformed task can be reported with plain text instead of an exception.
        /// </summary>
        [Event(307, Message = "Task invalid (id: {0}): {1}", Level = EventLevel.Error)]
        public void TaskGarbled(string taskId, string message)
        {
            WriteEvent(307, taskId, message);
        }
        [Event(308, Message = "Building SPS package '{0}'.", Level = EventLevel.Verbose)]
        public void SpsBuilding(string path)
        {
            WriteEvent(308, path);
        }
        /// <summary>
        /// IDs in the 400s cover downloads, the local file cache and signature checks. The size is
        /// a long, so sizes above Int32's maximum of about 2 GB are kept whole.
        /// </summary>
        [Event(401, Message = "Downloading {0} (size {1}) from {2}", Level = EventLevel.Verbose)]
        public void FileDownloadBegins(string filename, long filesize, string url)
        {
            WriteEvent(401, filename, filesize, url);
        }

        [Event(402, Message = "Error {0} downloading from {1}", Level = EventLevel.Error)]
        public void FileDownloadError(int statusCode, string url)
        {
            WriteEvent(402, statusCode, url);
        }
        [Event(403, Message = "Finished Downloading {0} from {1}", Level = EventLevel.Verbose)]
        public void FileDownloadComplete(string filename, string url)
        {
            WriteEvent(403, filename, url);
        }
        [Event(404, Message = "Download {0} too large ({1} bytes)", Level = EventLevel.Error)]
        public void FileDownloadTooLarge(string url, long filesize)
        {
            WriteEvent(404, url, filesize);
        }
        [Event(405, Message = "Cached download {0} at {1}; file is {2}; hash {3}")]
        public void FileDownloadCached(string originalName, string localPath, string signed, string sha1Hash)
        {
            WriteEvent(405, originalName, localPath, signed, sha1Hash);
        }
        [Event(406, Message = "Cached new {0} at {1}; file is {2}; hash {3}")]
        public void FileCreateCached(string originalName, string localPath, string signed, string sha1Hash)
        {
            WriteEvent(406, originalName, localPath, signed, sha1Hash);
        }
        [Event(407, Message = "Retrying download in {0} seconds: {1}")]
        public void FileDownloadRetry(int totalSeconds, string uri)
        {
            WriteEvent(407, totalSeconds, uri);
        }
        [Event(408, Message = "File '{0}' signature is not trusted: {1}")]
        public void FileSignatureUntrusted(string localPath, string reason)
        {
            WriteEvent(408, localPath, reason);
        }
        [Event(409, Message = "Cannot download '{0}'; source url not provided.", Level = EventLevel.Error)]
        public void FileSourceNotSpecified(string identifier)
        {
            WriteEvent(409, identifier);
        }
        [Event(410, Message = "Local path '{0}' disallowed; it is not under '{1}'.", Level = EventLevel.Error)]
        public void FileSourceNotAllowed(string localPath, string finalCabDir)
        {
            WriteEvent(410, localPath, finalCabDir);
        }
        [Event(411, Message = "Local path '{0}' disallowed; it is not signed and trusted.", Level = EventLevel.Error)]
        public void FileSourceNotSigned(string localPath)
        {
            WriteEvent(411, localPath);
        }
        [Event(412, Message = "Ignoring unsigned or untrusted file '{0}' for now; assuming it is still being copied", Level = EventLevel.Warning)]
        public void IgnoringUntrustedSignedFile(string name)
        {
            WriteEvent(412, name);
        }
        [Event(413, Message = "Ignoring unrecognized signed file '{0}'.", Level = EventLevel.Warning)]
        public void UnexpectedSignedFile(string name)
        {
            WriteEvent(413, name);
        }
        [Event(414, Message = "File '{0}' is missing content file '{1}'.", Level = EventLevel.Verbose)]
        public void SignedFileContentsAlteredMissing(string archive, string expectedName)
        {
            WriteEvent(414, archive, expectedName);
        }
        [Event(415, Message = "File '{0}' has altered content file '{1}'; expected hash {2}.", Level = EventLevel.Verbose)]
        public void SignedFileContentsAlteredHash(string archive, string fileName, string expectedHash)
        {
            WriteEvent(415, archive, fileName, expectedHash);
        }
        [Event(416, Message = "Ignoring signed file '{0}' due to altered contents.", Level = EventLevel.Error)]
        public void SignedFileContentsAltered(string name)
        {
            WriteEvent(416, name);
        }
        [Event(417, Message = "File '{0}' has extra content files.", Level = EventLevel.Verbose)]
        public void SignedFileContentsExtra(string name)
        {
            WriteEvent(417, name);
        }
        /// <summary>
        /// Unlike the other exception wrappers, stackTrace defaults to false here, so by default
        /// only message event 418 is written.
        /// </summary>
        [NonEvent]
        public void SignedFileException(string name, Exception ex, bool stackTrace = false)
        {
            LogException(ex, (message) => SignedFileException(name, message), stackTrace);
        }
        [Event(418, Message = "Exception verifying file '{0}': {1}", Level = EventLevel.Error)]
        private void SignedFileException(string name, string message)
        {
            WriteEvent(418, name, message);
        }
        [Event(419, Message = "No pending file to sign for '{0}'", Level = EventLevel.Warning)]
        public void NoPendingFileToSign(string packageId)
        {
            WriteEvent(419, packageId);
        }
        [Event(420, Message = "Cached download {0} at {1}; hash {2}")]
        public void UnsignedFileDownloadCached(string originalName, string localPath, string sha1Hash)
        {
            WriteEvent(420, originalName, localPath, sha1Hash);
        }
        [Event(421, Message = "Cached new {0} at {1}; hash {2}")]
        public void UnsignedFileCreateCached(string originalName, string localPath, string sha1Hash)
        {
            WriteEvent(421, originalName, localPath, sha1Hash);
        }

        /// <summary>
        /// IDs in the 500s cover publishing packages to update servers. With two longs and a
        /// PublishingProcessProgressStep, no typed overload matches, so the object[] overload is
        /// used. The server ({4}) leads the text: (3, 10, step, "info", "srv1") reads "srv1 publish
        /// progress: Step ... (3/10): info".
        /// </summary>
        [Event(501, Message = "{4} publish progress: Step {2} ({0}/{1}): {3}", Level = EventLevel.Verbose)]
        public void PublisherProgress(long currentProgress, long upperProgressBound, PublishingProcessProgressStep progressStep, string progressInfo, string server)
        {
            WriteEvent(501, currentProgress, upperProgressBound, progressStep, progressInfo, server);
        }
        [Event(502, Message = "Failed to publish Agent package to server {0}", Level = EventLevel.Error)]
        public void DeployAgentPublishFailed(string server)
        {
            WriteEvent(502, server);
        }
        [Event(503, Message = "Failed to approve Agent package on server {0} to the following groups: {1}", Level = EventLevel.Warning)]
        public void DeployAgentApproveFailed(string server, string groups)
        {
            WriteEvent(503, server, groups);
        }
        [Event(504, Message = "Agent package deployed as if version {0}", Level = EventLevel.Verbose)]
        internal void DeployAgentUsingDaemonVersion(string version)
        {
            WriteEvent(504, version);
        }
        [Event(505, Message = "Error loading publishing rules file '{0}': {1}", Level = EventLevel.Error)]
        private void ErrorLoadingPublishRulesFile(string rulesFile, string message)
        {
            WriteEvent(505, rulesFile, message);
        }
        /// <summary>
        /// Passes false for stack traces, so only the message is written, with the file name,
        /// through private Error event 505.
        /// </summary>
        [NonEvent]
        public void ErrorLoadingPublishRulesFile(string rulesFile, Exception ex)
        {
            LogException(ex, (message) => ErrorLoadingPublishRulesFile(rulesFile, message), false);
        }
        [Event(506, Message = "Publishing rules file '{0}' not provided.", Level = EventLevel.Verbose)]
        public void PublishRulesFileUnavailable(string rulesFile)
        {
            WriteEvent(506, rulesFile);
        }
        [Event(507, Message = "Loaded extra rules from file '{0}', pattern '{1}', exe '{2}'", Level = EventLevel.Verbose)]
        public void LoadedPublishRules(string rulesFile, string pattern, string packageName)
        {
            WriteEvent(507, rulesFile, pattern, packageName);
        }
        [Event(508, Message = "Path data for package '{0}' has both csidl and registry prefixes for path suffix '{1}'. Each prefix will be considered separately.", Level = EventLevel.Warning)]
        public void PathWithBothCsidlAndRegsz(string packageName, string pathSuffix)
        {
            WriteEvent(508, packageName, pathSuffix);
        }
        [Event(509, Message = "Omitting path for package '{0}' using unsupported registry key '{1}': {2}", Level = EventLevel.Warning)]
        public void UnsupportedRegszRule(string packageName, string key, string message)
        {
            WriteEvent(509, packageName, key, message);
        }

        /// <summary>
        /// IDs in the 600s trace building, uploading, creating, searching for, updating and
        /// deleting applications on a remote service, with completion events for publish, update
        /// and delete.
        /// </summary>
        [Event(601, Message = "Building Workspace ONE application metadata for '{0}'.")]
        public void Ws1AppDetailsBuild(string pkgName)
        {
            WriteEvent(601, pkgName);
        }
        [Event(602, Message = "Uploading package to Workspace ONE. (File: '{0})'")]
        public void Ws1PackageFileUpload(string file)
        {
            WriteEvent(602, file);
        }
        [Event(603, Message = "Creating application in Workspace ONE. (Name: '{0}', Version: '{1}', Bundle Id: '{2}')")]
        public void Ws1ApplicationCreate(string name, string version, string bundleId)
        {
            WriteEvent(603, name, version, bundleId);
        }
        [Event(604, Message = "Deleting application from Workspace ONE. (Id: '{0}')")]
        public void Ws1ApplicationDelete(string id)
        {
            WriteEvent(604, id);
        }
        [Event(605, Message = "Updating application in Workspace ONE. (Id: '{0}', Name: '{1}', Version: '{2}')")]
        public void Ws1ApplicationUpdate(string id, string name, string version)
        {
            WriteEvent(605, id, name, version);
        }
        [Event(606, Message = "Searching for application in Workspace ONE. (Bundle Id: '{0}', Version: '{1}')")]
        public void Ws1ApplicationSearch(string bundleId, string version)
        {
            WriteEvent(606, bundleId, version);
        }
        [Event(607, Message = "Completed publishing package to Workspace ONE. (Application Id: '{0}')")]
        public void Ws1PublishComplete(string id)
        {
            WriteEvent(607, id);
        }
        [Event(608, Message = "Completed updating application in Workspace ONE.")]
        public void Ws1UpdateComplete()
        {
            WriteEvent(608);
        }
        [Event(609, Message = "Completed deleting application from Workspace ONE.")]
        public void Ws1DeleteComplete()
        {
            WriteEvent(609);
        }

        /// <summary>
        /// Shared path for every exception overload. It first unwraps wrapper exceptions so the
        /// logged text comes from the underlying failures. It then writes one message through
        /// logMessage and, if asked, one StackTrace event per exception in the inner chain. A null
        /// ex writes nothing.
        /// </summary>
        [NonEvent]
        private void LogException(Exception ex, Action<string> logMessage, Boolean logStackTrace = true)
        {
            // Each inner exception of an AggregateException is logged on its own by recursion, so
            // nested aggregates flatten too. An aggregate of two exceptions calls logMessage twice
            // and never logs the aggregate's own message.
            if (ex is AggregateException)
            {
                foreach (var e in ((AggregateException)ex).InnerExceptions)
                {
                    LogException(e, logMessage, logStackTrace);
                }
            }
            else if (ex is TargetInvocationException)
            {
                // Only the inner exception is logged. If InnerException is null, the recursive
                // call receives null and nothing is written.
                LogException(((TargetInvocationException)ex).InnerException, logMessage, logStackTrace);
            }
            else if (ex != null)
            {
                // The outer message goes out once through logMessage; inner messages appear only
                // in the stack-trace events. With logStackTrace false, inner messages are not
                // logged at all. An exception with one inner and logStackTrace true gives a
                // message event, then StackTrace level 0, then StackTrace level 1.
                int nestingLevel = 0;
                logMessage(ex.Message);
                // Follows only InnerException links. An aggregate met inside this chain is not
                // expanded; only its own type, message and trace are written.
                while (logStackTrace && ex != null)
                {
                    // GetType().Name is the short type name without its namespace, e.g.
                    // IOException rather than System.IO.IOException.
                    StackTrace(nestingLevel, ex.GetType().Name, ex.Message, SimplifyStackTrace(ex.StackTrace));
                    ex = ex.InnerException;
                    nestingLevel += 1;
                }
            }
        }
        /// <summary>
        /// Static, so other code can shorten a trace without writing an event. Null, empty or
        /// whitespace input is returned unchanged.
        /// </summary>
        [NonEvent]
        public static String SimplifyStackTrace(String stackTrace)
        {
            if (String.IsNullOrWhiteSpace(stackTrace))
            {
                return stackTrace;
            }

            // Matches frame names like .<FetchAsync>d__7.MoveNext and keeps only the captured
            // name, so "at Foo.Client.<FetchAsync>d__7.MoveNext()" becomes "at
            // Foo.Client.FetchAsync()". Names with characters outside \w are left as they are.
            var rx = new Regex(@"\.\<(\w+)\>d__\d+\.MoveNext");
            // Splits on '\n' only, so a trailing '\r' stays on each line and comes back unchanged
            // after the join. Lines naming TaskAwaiter frames, and the separator lines between
            // rethrown segments, are dropped entirely.
            var simplified = stackTrace.Split('\n')
                .Where(s =>
                    !s.Contains("System.Runtime.CompilerServices.TaskAwaiter") &&
                    !s.Contains("--- End of stack trace from previous location where exception was thrown ---"))
                .Select(s => rx.Replace(s, ".$1"));
            // Lines are rejoined with '\n', so the result is shorter than the input whenever any
            // line was filtered out or any frame name was shortened.
            return String.Join("\n", simplified);
        }
    }
}
