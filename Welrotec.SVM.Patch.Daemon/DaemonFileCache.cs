/*
 * Keeps a persistent, keyed cache of files on local disk and records each file's SHA-1, SHA-256
 * and embedded-signature status. Each file is either downloaded over HTTP with retries or produced
 * by a caller's populate callback. DaemonFileCache holds the in-memory map from cache key to entry
 * and writes the whole map to cache.json after each add or removal. DaemonFileCacheEntry builds
 * the on-disk path, receives the content, then hashes and verifies it. Every allocate or download
 * path first runs CheckCache, which applies the caller's conflict rule, and only then creates and
 * adds an entry. The static CacheRoot is shared by both classes and must be set before any entry
 * is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Welrotec.SVM.Patch.Daemon
{
    internal class DaemonFileCache : PersistConfig, IFileCache
    {
        /// <summary>
        /// Root directory for all cached files; new entries read it when building their LocalPath,
        /// and the protected constructor overwrites it for the whole process when given an
        /// alternate root.
        /// </summary>
        public static string CacheRoot = DaemonConsts.SvmCacheDir;
        protected static string CacheJson = Path.Combine(CacheRoot, "cache.json");

        public DaemonFileCache(IServiceProvider services) : this(services, null)
        {
        }

        /// <summary>
        /// Keyed by DaemonFileCacheEntry.CacheKey; holds only entries whose file existed at load
        /// time, plus those added since.
        /// </summary>
        private Dictionary<string, DaemonFileCacheEntry> CachedEntries = new Dictionary<string, DaemonFileCacheEntry>();
        private readonly IServiceProvider Services;
        /// <summary>
        /// One client per cache instance, reused for every download and every retry.
        /// </summary>
        private readonly HttpClient Client;

        protected DaemonFileCache(IServiceProvider services, string alternateRoot)
            : base(Path.Combine(alternateRoot ?? CacheRoot, "cache.json"), "[]")
        {
            CacheRoot = alternateRoot ?? CacheRoot;
            CacheJson = ConfigFile;
            Services = services;
            // If the service provider supplies an HttpMessageHandler, the client sends through it;
            // otherwise the default handler is used.
            HttpMessageHandler handler = Services.GetServiceAs<HttpMessageHandler>();
            Client = handler == null ? new HttpClient() : new HttpClient(handler);
            Client.DefaultRequestHeaders.Add("User-Agent", DaemonConsts.UserAgent);
            LoadCache();
        }

        /// <summary>
        /// Deletes every cached file, then tries to remove its directory. A non-recursive
        /// Directory.Delete throws IOException on a non-empty directory; that exception is
        /// swallowed, so a shared directory survives until its last file is gone. Afterwards the
        /// map is cleared and the empty list is saved.
        /// </summary>
        internal void RemoveAll()
        {
            foreach (DaemonFileCacheEntry entry in AllCachedFiles)
            {
                if (File.Exists(entry.LocalPath))
                    File.Delete(entry.LocalPath);
                string categoryDir = Path.GetDirectoryName(entry.LocalPath);
                UtilityFunctions.Catching<IOException>(() => Directory.Delete(categoryDir));
            }
            CachedEntries.Clear();
            SaveCache();
        }

        private void LoadCache()
        {
            int staleFiles = 0;
            foreach (DaemonFileCacheEntry entry in LoadConfig<List<DaemonFileCacheEntry>>())
            {
                // Entries whose file has vanished are dropped and counted, but cache.json still
                // lists them until the next save rewrites it.
                if (!File.Exists(entry.LocalPath))
                {
                    ++staleFiles;
                    continue;
                }
                // Dictionary.Add throws if two stored entries share a key.
                CachedEntries.Add(entry.CacheKey, entry);
            }
            DaemonLogger.Log.LoadedFileCache(CachedEntries.Count, staleFiles);
        }

        private void SaveCache()
        {
            SaveConfig(AllCachedFiles);
        }

        /// <summary>
        /// A live view of the map values. Code that removes entries must copy it first, as the
        /// RemoveEntries methods do with ToList.
        /// </summary>
        private IEnumerable<DaemonFileCacheEntry> AllCachedFiles => CachedEntries.Values;

        /// <summary>
        /// Returns the existing entry when CheckCache allows reuse. Otherwise the entry builds its
        /// path, populate writes the content to entry.LocalPath, and the result is hashed,
        /// signature-checked, added and saved. If populate throws, nothing is added to the map.
        /// </summary>
        public IFileCacheEntry AllocateFile(FileCacheOptions options, Action<IFileCacheEntry> populate)
        {
            if (options.FileName == null) throw new ArgumentException("FileName must not be null");
            var file = CheckCache(options);
            if (file == null)
            {
                file = DaemonFileCacheEntry.AllocateFile(options, populate);
                AddCacheEntry(file);
            }
            return file;
        }

        /// <summary>
        /// Same flow as AllocateFile, but populate is awaited, and hashing and the signature check
        /// run on the thread pool.
        /// </summary>
        public async Task<IFileCacheEntry> AllocateFileAsync(FileCacheOptions options, Func<IFileCacheEntry, Task> populateAsync)
        {
            if (options.FileName == null) throw new ArgumentException("FileName must not be null");
            var file = CheckCache(options);
            if (file == null)
            {
                file = await DaemonFileCacheEntry.AllocateFileAsync(options, populateAsync);
                AddCacheEntry(file);
            }
            return file;
        }

        /// <summary>
        /// Builds the same key shape as DaemonFileCacheEntry.CacheKey: category, then '*' plus the
        /// subfolder if one is given, then '*' plus the URI or, without one, the file name.
        /// Category g, subfolder x and file a.msi give g*x*a.msi; with no subfolder the key is
        /// g*a.msi, and with no category it is *a.msi.
        /// </summary>
        private DaemonFileCacheEntry CheckCache(FileCacheOptions options)
        {
            DaemonFileCacheEntry entry;
            string key = string.Format("{0}{1}*{2}", options.Category, options.SubFolder?.Insert(0, "*"), options.Uri?.ToString() ?? options.FileName);
            if (CachedEntries.TryGetValue(key, out entry))
            {
                // Exception throws and Reuse returns the cached entry. Replace deletes the old
                // file and entry and returns null, so the caller creates a fresh one. Any other
                // value also returns null but leaves the old entry in the map.
                if (options.Conflict == CacheConflict.Exception)
                    throw new FileCacheException($"File '{options.FileName}' already cached.");
                if (options.Conflict == CacheConflict.Reuse)
                    return entry;
                if (options.Conflict == CacheConflict.Replace)
                    Remove(entry);
            }
            return null;
        }

        /// <summary>
        /// Downloads options.Uri unless CheckCache returns a reusable entry. Non-success responses
        /// are retried, with the wait doubling each time. The last attempt's response always goes
        /// to DownloadAsync, which throws if it failed. With a 2 s initial delay and MaxAttempts 3:
        /// attempt 1 fails, wait 2 s, attempt 2 fails, wait 4 s, then attempt 3 is either cached or
        /// throws. A MaxAttempts below 1 skips the loop and returns null.
        /// </summary>
        public async Task<IFileCacheEntry> GetFileAsync(FileCacheOptions options)
        {
            if (options.Uri == null)
                throw new ArgumentException("options.Uri must not be null");
            CancellationToken cancel = Services.GetService<CancellationToken>();
            var entry = CheckCache(options);
            if (entry == null)
            {
                TimeSpan attemptDelay = options.InitialRetryDelay;
                for (int i = 1; i <= options.MaxAttempts; ++i)
                {
                    // ResponseHeadersRead lets the status and headers be checked before the body
                    // is read; the using disposes each failed response before the next attempt.
                    using var response = await Client.GetAsync(options.Uri, HttpCompletionOption.ResponseHeadersRead, cancel);
                    if (!response.IsSuccessStatusCode && i < options.MaxAttempts)
                    {
                        DaemonLogger.Log.FileDownloadRetry((int)attemptDelay.TotalSeconds, options.Uri.ToString());
                        await Task.Delay(attemptDelay);
                        attemptDelay = attemptDelay.Add(attemptDelay);
                        continue;
                    }
                    entry = await DaemonFileCacheEntry.DownloadAsync(response, options, cancel);
                    if (entry != null)
                        AddCacheEntry(entry);
                    break;
                }
            }
            return entry;
        }

        /// <summary>
        /// Dictionary.Add throws on a key already present, which is why callers run CheckCache
        /// first. The four log calls differ only by downloaded versus created and signed versus
        /// unsigned, and the map is saved right after.
        /// </summary>
        private void AddCacheEntry(DaemonFileCacheEntry entry)
        {
            CachedEntries.Add(entry.CacheKey, entry);
            if (entry.SourceUri != null)
            {
                if (entry.IsSigned)
                    DaemonLogger.Log.FileDownloadCached(entry.OriginalName, entry.LocalPath, "signed", entry.Sha1Hash);
                else
                    DaemonLogger.Log.UnsignedFileDownloadCached(entry.OriginalName, entry.LocalPath, entry.Sha1Hash);
            }
            else
            {
                if (entry.IsSigned)
                    DaemonLogger.Log.FileCreateCached(entry.OriginalName, entry.LocalPath, "signed", entry.Sha1Hash);
                else
                    DaemonLogger.Log.UnsignedFileCreateCached(entry.OriginalName, entry.LocalPath, entry.Sha1Hash);
            }
            SaveCache();
        }

        /// <summary>
        /// The argument must be a DaemonFileCacheEntry, or the cast throws. Deletes the file,
        /// removes its directory only if that leaves it empty, drops the key and saves. WasDeleted
        /// makes a second call on the same object return at once.
        /// </summary>
        public void Remove(IFileCacheEntry entry)
        {
            var de = (DaemonFileCacheEntry)entry;
            if (de.WasDeleted)
                return;
            de.WasDeleted = true;
            if (entry == null || string.IsNullOrWhiteSpace(entry.LocalPath))
                return;
            File.Delete(entry.LocalPath);
            string parent = Path.GetDirectoryName(entry.LocalPath);
            if (!Directory.EnumerateFileSystemEntries(parent).Any())
                UtilityFunctions.Catching<IOException>(() => Directory.Delete(parent));
            CachedEntries.Remove(de.CacheKey);
            SaveCache();
        }

        public void RemoveEntriesCreatedBefore(DateTimeOffset threshold)
        {
            // Matches are collected into a list first because Remove changes the map being
            // enumerated; CreateTime is the UTC time the entry was built.
            var doomedFiles = (from entry in CachedEntries.Values where entry.CreateTime < threshold select entry).ToList();
            if (doomedFiles.Count > 0)
            {
                foreach (var doomed in doomedFiles)
                    Remove(doomed);
                SaveCache();
            }
        }

        public void RemoveEntriesByCategory(Guid category)
        {
            // Matches entries filed under the category and also entries named after it with .sdp.
            // Concatenating a Guid uses its hyphenated lowercase form, so the name must be that
            // 36-character form followed by .sdp.
            var doomedFiles = (from entry in CachedEntries.Values where entry.Category == category || entry.OriginalName == category+".sdp" select entry).ToList();
            if (doomedFiles.Count > 0)
            {
                foreach (var doomed in doomedFiles)
                    Remove(doomed);
                SaveCache();
            }
        }

        public IFileCacheEntry CopyLocalFile(string localPath, FileCacheOptions options)
        {
            // Copies with overwrite on, since the entry path may already hold a file of that name.
            return AllocateFile(options, (e) => File.Copy(localPath, e.LocalPath, true));
        }
    }


    /// <summary>
    /// Serialized with Newtonsoft.Json into cache.json. CacheKey and WasDeleted are ignored, so the
    /// key is always recomputed from the stored fields and a reloaded entry starts as not deleted.
    /// </summary>
    [Newtonsoft.Json.JsonObject]
    internal class DaemonFileCacheEntry : IFileCacheEntry
    {
        public Guid? Category { get; set; }
        public string TaskId { get; set; }
        public bool IsSigned { get; set; }
        public string LocalPath { get; set; }
        public string OriginalName { get; set; }
        public string Sha1Hash { get; set; }
        public string Sha256Hash { get; set; }
        public DateTimeOffset CreateTime { get; set; }
        public Uri SourceUri { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string CacheKey => $"{Category}{SubFolder?.Insert(0, "*")}*{(SourceUri != null ? SourceUri.ToString() : OriginalName)}";

        [Newtonsoft.Json.JsonIgnore]
        public bool WasDeleted { get; set; }

        public string SubFolder { get; set; }

        /// <summary>
        /// Called only by the JSON deserializer, which then fills the public setters.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        private DaemonFileCacheEntry()
        {

        }

        /// <summary>
        /// Places the file under CacheRoot, then the category GUID if any, then the subfolder if
        /// any, then the name, for example CacheRoot\g\x\a.msi, and creates those directories.
        /// CreateTime is set here in UTC.
        /// </summary>
        private DaemonFileCacheEntry(string taskId, Guid? category, string originalName, Uri sourceUri = null, string subfolder = null)
        {
            Category = category;
            TaskId = taskId;
            OriginalName = originalName;
            SourceUri = sourceUri;
            LocalPath = DaemonFileCache.CacheRoot;
            if (category != null)
                LocalPath = Path.Combine(LocalPath, category.Value.ToString());
            if (!string.IsNullOrEmpty(subfolder))
                LocalPath = Path.Combine(LocalPath, subfolder);
            LocalPath = Path.Combine(LocalPath, originalName);
            CreateTime = DateTimeOffset.UtcNow;
            Directory.CreateDirectory(Path.Combine(DaemonFileCache.CacheRoot, category.ToString()));
            if (!string.IsNullOrEmpty(subfolder))
            {
                Directory.CreateDirectory(Path.Combine(DaemonFileCache.CacheRoot, category.ToString(), subfolder));
            }
            SubFolder = subfolder;
        }

        /// <summary>
        /// Rejects a failed response after logging its status code. It then picks the name:
        /// options.FileName first, then a sanitized Content-Disposition name, then the last URI
        /// segment. Bodies whose declared length exceeds int.MaxValue are refused, while a missing
        /// Content-Length counts as 0 and passes. The body is streamed to LocalPath, and hashing
        /// and the signature check run on the thread pool before the entry is returned.
        /// </summary>
        public static async Task<DaemonFileCacheEntry> DownloadAsync(HttpResponseMessage response, FileCacheOptions options, CancellationToken cancel)
        {
            if (options.Uri == null)
                throw new ArgumentException("options.Uri must not be null");
            if (!response.IsSuccessStatusCode)
            {
                DaemonLogger.Log.FileDownloadError((int)response.StatusCode, options.Uri.ToString());
                throw new FileCacheException($"Error {(int)response.StatusCode} downloading {options.Uri}");
            }
            string name = options.FileName ?? HeaderFileName(response.Content.Headers.ContentDisposition?.FileName) ?? options.Uri.Segments.Last();
            long fileLength = response.Content.Headers.ContentLength ?? 0;
            if (fileLength > int.MaxValue)
            {
                DaemonLogger.Log.FileDownloadTooLarge(options.Uri.ToString(), fileLength);
                throw new FileCacheException($"Url {options.Uri} too large to cache ({fileLength} bytes).");
            }
            DaemonLogger.Log.FileDownloadBegins(name, fileLength, options.Uri.ToString());
            var entry = new DaemonFileCacheEntry(options.TaskId, options.Category, name, options.Uri, options.SubFolder);
            var src = await response.Content.ReadAsStreamAsync();
            // FileMode.Create truncates any file already at that path.
            using (var dest = File.Open(entry.LocalPath, FileMode.Create))
                await src.CopyToAsync(dest, 81920, cancel);
            DaemonLogger.Log.FileDownloadComplete(name, options.Uri.ToString());
            await Task.Run(() => entry.InitCacheEntry());
            return entry;
        }

        /// <summary>
        /// Returns null for anything that is not a plain file name. Whitespace and surrounding
        /// quotes are stripped, and GetFileName drops any directory part. Empty names, '.', '..'
        /// and names with invalid characters are rejected, so a quoted sub/a.msi becomes a.msi.
        /// </summary>
        private static string HeaderFileName(string headerValue)
        {
            string value = headerValue?.Trim().Trim('"');
            if (string.IsNullOrEmpty(value) || value.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                return null;
            string fileName = Path.GetFileName(value);
            if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == ".." || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return null;
            return fileName;
        }

        /// <summary>
        /// Creates the entry and its directories before populate runs, so the callback can write
        /// straight to LocalPath; the file must exist afterwards, because InitCacheEntry opens it.
        /// </summary>
        internal static DaemonFileCacheEntry AllocateFile(FileCacheOptions options, Action<IFileCacheEntry> populate)
        {
            if (options.FileName == null) throw new ArgumentException("FileName must not be null");
            var entry = new DaemonFileCacheEntry(options.TaskId, options.Category, options.FileName, subfolder: options.SubFolder);
            populate(entry);
            entry.InitCacheEntry();
            return entry;
        }

        internal static async Task<DaemonFileCacheEntry> AllocateFileAsync(FileCacheOptions options, Func<IFileCacheEntry, Task> populateAsync)
        {
            if (options.FileName == null) throw new ArgumentException("FileName must not be null");
            var entry = new DaemonFileCacheEntry(options.TaskId, options.Category, options.FileName, subfolder: options.SubFolder);
            await populateAsync(entry);
            await Task.Run(() => entry.InitCacheEntry());
            return entry;
        }

        /// <summary>
        /// Opens the file once per hash. IsSigned is true only when WinTrust reports Success, and
        /// any other result is logged by name.
        /// </summary>
        private void InitCacheEntry()
        {
            Sha1Hash = UtilityFunctions.GetSha1Hash(File.Open(LocalPath, FileMode.Open));
            Sha256Hash = UtilityFunctions.GetSha256Hash(File.Open(LocalPath, FileMode.Open));
            var verify = Interop.WinTrust.VerifyEmbeddedSignature(LocalPath);
            IsSigned = verify == Interop.WinVerifyTrustResult.Success;
            if (!IsSigned)
                DaemonLogger.Log.FileSignatureUntrusted(LocalPath, verify.ToString());
        }
    }
}
