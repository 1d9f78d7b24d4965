/*
 * Moves cached files through an external signing step. BuildCab packs a cached file into a cabinet
 * in a per-category Unsigned directory, creates the matching Signed directory and records the
 * pending job in signer.json. A cabinet later found in a Signed directory is accepted only if
 * WinTrust trusts it and its contents match the recorded names and hashes. GetNewSignedFiles and
 * GetNewSignedFile return accepted cabinets, ServerNotified marks a job as reported, and
 * CacheSignedFile copies an accepted cab into the file cache. RemoveTemporaryFiles deletes a job's
 * directories and record; jobs are keyed by category GUID string, so each category has at most one
 * pending job.
 */
using Welrotec.SVM.Patch.Daemon.Interop;
using Microsoft.Deployment.Compression;
using Microsoft.Deployment.Compression.Cab;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Welrotec.SVM.Patch.Daemon
{
    internal class ExternalFileSigner : PersistConfig, IFileSigner
    {
        public ExternalFileSigner(IServiceProvider services) : this(services, null)
        {
        }

        /// <summary>
        /// Same key as UnsignedFileInfo.Id. BuildCab, ServerNotified and RemoveTemporaryFiles save
        /// after changing it; RemoveAll does not.
        /// </summary>
        private Dictionary<string, UnsignedFileInfo> PendingFiles = new Dictionary<string, UnsignedFileInfo>();
        /// <summary>
        /// Static, so an alternate root given to any instance redirects both directories for the
        /// whole process.
        /// </summary>
        private static string IntermediateCabDir { get; set; } = Path.Combine(DaemonConsts.SvmSignDir, "Unsigned");
        private static string FinalCabDir { get; set; } = Path.Combine(DaemonConsts.SvmSignDir, "Signed");
        readonly IServiceProvider _services;

        internal ExternalFileSigner(IServiceProvider services, string alternateRoot)
            : base(Path.Combine(alternateRoot ?? DaemonConsts.SvmSignDir, "signer.json"), "[]")
        {
            if (alternateRoot != null)
            {
                IntermediateCabDir = Path.Combine(alternateRoot, "Unsigned");
                FinalCabDir = Path.Combine(alternateRoot, "Signed");
            }
            _services = services;
            // Dictionary.Add throws if signer.json holds two jobs with the same id.
            var loaded = LoadConfig<List<UnsignedFileInfo>>();
            foreach (var info in loaded)
                PendingFiles.Add(info.Id, info);
        }

        /// <summary>
        /// Recursively deletes both directories of each job, ignoring IOException, and clears the
        /// map; signer.json keeps its contents until the next save.
        /// </summary>
        protected void RemoveAll()
        {
            foreach (UnsignedFileInfo pending in PendingFiles.Values)
            {
                if (!string.IsNullOrWhiteSpace(pending.Id))
                {
                    UtilityFunctions.Catching<IOException>(() => Directory.Delete(Path.Combine(IntermediateCabDir, pending.Id), true));
                    UtilityFunctions.Catching<IOException>(() => Directory.Delete(Path.Combine(FinalCabDir, pending.Id), true));
                }
            }
            PendingFiles.Clear();
        }

        internal static string IntermediateDirFor(Guid category) => Path.Combine(IntermediateCabDir, category.ToString());

        internal static string FinalDirFor(Guid category) => Path.Combine(FinalCabDir, category.ToString());

        /// <summary>
        /// Names the cab after the original file with its extension swapped, so patch.msp gives
        /// patch.cab, or after the category GUID when the name is null.
        /// </summary>
        internal static string CabTitleFor(IFileCacheEntry file, Guid category) => Path.ChangeExtension(file.OriginalName ?? category.ToString(), ".cab");

        internal static string CabPathFor(IFileCacheEntry file, Guid category) => Path.Combine(IntermediateDirFor(category), CabTitleFor(file, category));

        /// <summary>
        /// Dictionary.Add throws if the category already has a pending job, after the cab has been
        /// written. The job is saved at once so it survives a restart.
        /// </summary>
        public IPendingSignedFile BuildCab(IFileCacheEntry file, Guid category)
        {
            string cabDir = IntermediateDirFor(category);
            Directory.CreateDirectory(cabDir);
            string finalDir = FinalDirFor(category);
            Directory.CreateDirectory(finalDir);
            string cabName = CabTitleFor(file, category);
            string cabPath = Path.Combine(cabDir, cabName);
            CreateCabWithFile(cabPath, file);
            var info = new UnsignedFileInfo(category.ToString(), cabPath, finalDir, file);
            PendingFiles.Add(category.ToString(), info);
            SaveConfig(PendingFiles.Values);
            return info;
        }

        /// <summary>
        /// Packs this one file from its cache directory and stores it under OriginalName, the name
        /// CabMatchesOriginal looks up later.
        /// </summary>
        internal static void CreateCabWithFile(string cabPath, IFileCacheEntry file)
        {
            CabInfo cab = new CabInfo(cabPath);
            cab.PackFiles(
                Path.GetDirectoryName(file.LocalPath),
                new[] { Path.GetFileName(file.LocalPath) },
                new[] { file.OriginalName },
                CompressionLevel.Max,
                null);
        }

        /// <summary>
        /// Accepts a file only from the Signed directory of a pending job. NetApi.GetLocalPath
        /// resolves the path to a local one when it can, and the resulting directory must equal
        /// some job's FinalDir. A path outside every FinalDir throws ArgumentOutOfRangeException,
        /// and an untrusted file throws FileCacheException. Otherwise the file is copied into the
        /// file cache under filename with a .cab extension.
        /// </summary>
        public IFileCacheEntry CacheSignedFile(string localPath, string category, Guid? packageid, string filename)
        {
            string filePath = NetApi.GetLocalPath(localPath) ?? localPath;
            string dir = Path.GetDirectoryName(filePath);
            string expectCategory = PendingFiles.Where(kvp => kvp.Value.FinalDir == dir).Select(kvp => kvp.Key).FirstOrDefault();
            if (expectCategory == null)
            {
                DaemonLogger.Log.FileSourceNotAllowed(localPath, FinalCabDir);
                throw new ArgumentOutOfRangeException(nameof(localPath));
            }
            if (!WinTrust.IsFileSignedAndTrusted(localPath))
            {
                DaemonLogger.Log.FileSourceNotSigned(localPath);
                throw new FileCacheException($"Local file '{localPath}' is not signed and trusted");
            }
            return _services.GetService<IFileCache>()
                .CopyLocalFile(filePath, new FileCacheOptions(category, packageid, Path.ChangeExtension(filename, ".cab")));
        }

        /// <summary>
        /// A lazy iterator: the checks run as the caller enumerates, jobs already reported are
        /// skipped, and one job can yield several cabs if its Signed directory holds more than one
        /// that passes.
        /// </summary>
        public IEnumerable<ISignedFile> GetNewSignedFiles()
        {
            var config = _services.GetService<IDaemonConfig>();
            foreach (var info in PendingFiles.Values)
            {
                if (info.NotifiedServer)
                    continue;
                foreach (var cab in Directory.EnumerateFiles(info.FinalDir, "*.cab"))
                {
                    if (!WinTrust.IsFileSignedAndTrusted(cab))
                    {
                        DaemonLogger.Log.IgnoringUntrustedSignedFile(cab);
                        continue;
                    }
                    if (!CabMatchesOriginal(cab, info))
                    {
                        DaemonLogger.Log.SignedFileContentsAltered(cab);
                        continue;
                    }
                    yield return new ExternalSignedFile(info, cab);
                }
            }
        }

        /// <summary>
        /// Unlike GetNewSignedFiles, it does not skip reported jobs. It returns the first passing
        /// cab, or null when the category has no job or no cab passes.
        /// </summary>
        public ISignedFile GetNewSignedFile(Guid category)
        {
            if (!PendingFiles.TryGetValue(category.ToString(), out UnsignedFileInfo info))
            {
                DaemonLogger.Log.NoPendingFileToSign(category.ToString());
                return null;
            }
            foreach (var cab in Directory.EnumerateFiles(info.FinalDir, "*.cab"))
            {
                if (!WinTrust.IsFileSignedAndTrusted(cab))
                {
                    DaemonLogger.Log.IgnoringUntrustedSignedFile(cab);
                    continue;
                }
                if (!CabMatchesOriginal(cab, info))
                {
                    DaemonLogger.Log.SignedFileContentsAltered(cab);
                    continue;
                }
                return new ExternalSignedFile(info, cab);
            }
            return null;
        }

        /// <summary>
        /// Marks the job reported so GetNewSignedFiles skips it; an unknown id is logged and
        /// ignored.
        /// </summary>
        public void ServerNotified(ISignedFile signed)
        {
            if (!PendingFiles.TryGetValue(signed.Id, out UnsignedFileInfo info))
            {
                DaemonLogger.Log.UnexpectedSignedFile(signed.Id);
                return;
            }
            info.NotifiedServer = true;
            SaveConfig(PendingFiles.Values);
        }

        /// <summary>
        /// Each recorded file must appear exactly once by name, or the check returns false at once.
        /// A non-empty SHA-1 or SHA-256 that differs is logged, and checking continues so that
        /// every mismatch gets reported. More files in the cab than were recorded also fails, so
        /// one recorded file and a cab holding two gives false. A CabException while reading
        /// returns false.
        /// </summary>
        internal static bool CabMatchesOriginal(string signedCab, UnsignedFileInfo info)
        {
            try
            {
                CabInfo cab = new CabInfo(signedCab);
                bool someHashMiscompared = false;
                foreach (var file in info.Content)
                {
                    if (cab.GetFiles(file.Name).Count != 1)
                    {
                        DaemonLogger.Log.SignedFileContentsAlteredMissing(signedCab, file.Name);
                        return false;
                    }
                    if (!string.IsNullOrWhiteSpace(file.Sha1Hash) && file.Sha1Hash != UtilityFunctions.GetSha1Hash(cab.OpenRead(file.Name)))
                    {
                        DaemonLogger.Log.SignedFileContentsAlteredHash(signedCab, file.Name, file.Sha1Hash);
                        someHashMiscompared = true;
                    }
                    if (!string.IsNullOrWhiteSpace(file.Sha256Hash) && file.Sha256Hash != UtilityFunctions.GetSha256Hash(cab.OpenRead(file.Name)))
                    {
                        DaemonLogger.Log.SignedFileContentsAlteredHash(signedCab, file.Name, file.Sha256Hash);
                        someHashMiscompared = true;
                    }
                }
                if (info.Content.Count < cab.GetFiles().Count)
                {
                    DaemonLogger.Log.SignedFileContentsExtra(signedCab);
                    someHashMiscompared = true;
                }
                return !someHashMiscompared;
            }
            catch (CabException ex)
            {
                DaemonLogger.Log.SignedFileException(signedCab, ex);
                return false;
            }
        }

        /// <summary>
        /// token may be a job id, or a file or directory path that exists on disk. A file matches a
        /// job whose FinalDir is its directory or whose IntermediatePath is the file itself. A
        /// directory matches a job's FinalDir or the directory of its IntermediatePath. A token
        /// that matches no job changes nothing.
        /// </summary>
        public void RemoveTemporaryFiles(string token)
        {
            string category = null;
            if (PendingFiles.ContainsKey(token))
                category = token;
            else if (File.Exists(token))
            {
                string dir = Path.GetDirectoryName(token);
                category = PendingFiles.Where(kvp => kvp.Value.FinalDir == dir|| kvp.Value.IntermediatePath == token).Select(kvp => kvp.Key).FirstOrDefault();
            }
            else if (Directory.Exists(token))
                category = PendingFiles.Where(kvp => kvp.Value.FinalDir == token || Path.GetDirectoryName(kvp.Value.IntermediatePath) == token).Select(kvp => kvp.Key).FirstOrDefault();

            if (category == null)
                return;

            string interm = Path.Combine(IntermediateCabDir, category);
            string final = Path.Combine(FinalCabDir, category);
            // I/O and access-right errors during deletion are ignored, and the job is dropped and
            // saved regardless.
            if (Directory.Exists(interm))
                UtilityFunctions.Catching<IOException, UnauthorizedAccessException>(() => Directory.Delete(interm, true));
            if (Directory.Exists(final))
                UtilityFunctions.Catching<IOException, UnauthorizedAccessException>(() => Directory.Delete(final, true));
            PendingFiles.Remove(category);
            SaveConfig(PendingFiles.Values);
        }
    }

    /// <summary>
    /// Pairs a signed cab's path with the id and task id of the job it came from.
    /// </summary>
    public class ExternalSignedFile : ISignedFile
    {
        public string Path { get; }
        public string Id { get; }
        public string TaskId { get; }

        public ExternalSignedFile(IPendingSignedFile info, string path) : this(path, info.Id, info.TaskId) { }
        private ExternalSignedFile(string path, string id, string task_id)
        {
            Path = path;
            Id = id;
            TaskId = task_id;
        }
    }

    /// <summary>
    /// Snapshot of a cached file's name and hashes, stored with the job and compared by
    /// CabMatchesOriginal; the uri key is left out when null.
    /// </summary>
    [JsonObject]
    public struct ArchiveContentInfo
    {
        [JsonProperty("name")]
        public string Name { get; }
        [JsonProperty("sha1")]
        public string Sha1Hash { get; }
        [JsonProperty("sha2")]
        public string Sha256Hash { get; }
        [JsonProperty("uri", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Uri SourceUri { get; }

        public ArchiveContentInfo(IFileCacheEntry entry) : this(entry.OriginalName, entry.Sha1Hash, entry.Sha256Hash, entry.SourceUri) { }

        [JsonConstructor]
        private ArchiveContentInfo(string name, string sha1Hash, string sha256Hash, Uri sourceUri)
        {
            Name = name;
            Sha1Hash = sha1Hash;
            Sha256Hash = sha256Hash;
            SourceUri = sourceUri;
        }
    }

    /// <summary>
    /// Persisted form of a pending signing job. The out key holds the unsigned cab path and in
    /// holds the Signed directory, and ping is omitted while false. The getter-only properties are
    /// restored through the JsonConstructor.
    /// </summary>
    [JsonObject]
    internal class UnsignedFileInfo : IPendingSignedFile
    {
        [JsonProperty("id")]
        public string Id { get; }
        [JsonProperty("task_id")]
        public string TaskId { get; }
        [JsonProperty("out")]
        public string IntermediatePath { get; }
        [JsonProperty("contents")]
        public List<ArchiveContentInfo> Content { get; }
        [JsonProperty("in")]
        public string FinalDir { get; }
        [JsonProperty("ping", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool NotifiedServer { get; set; }

        /// <summary>
        /// Starts with a single content record: the file being packed.
        /// </summary>
        public UnsignedFileInfo(string id, string intermFile, string finalDir, IFileCacheEntry file)
            : this(id, file.TaskId, intermFile, finalDir, new List<ArchiveContentInfo>())
        {
            Content.Add(new ArchiveContentInfo(file));
        }

        [JsonConstructor]
        private UnsignedFileInfo(string id, string task_id, string intermediatePath, string finalDir, List<ArchiveContentInfo> content)
        {
            Id = id;
            TaskId = task_id;
            IntermediatePath = intermediatePath;
            Content = content;
            FinalDir = finalDir;
        }
    }
}
