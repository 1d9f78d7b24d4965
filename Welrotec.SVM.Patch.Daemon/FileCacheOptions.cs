/*
 * Holds immutable settings for placing a file in the file cache, either from an existing file or
 * from a URI download, along with its retry policy and conflict handling. A default-constructed
 * struct skips the constructors' null checks and has MaxAttempts set to zero.
 */
using System;

namespace Welrotec.SVM.Patch.Daemon
{
    public struct FileCacheOptions
    {
        public readonly string FileName;
        public readonly Guid? Category;
        public readonly string TaskId;
        public readonly CacheConflict Conflict;
        public readonly Uri Uri;
        public readonly int MaxAttempts;
        public readonly TimeSpan InitialRetryDelay;
        public readonly string SubFolder;
        /// <summary>
        /// Use this constructor for files that have no source URI. A file name is mandatory, and a
        /// name clash throws by default.
        /// </summary>
        public FileCacheOptions(string taskId, Guid? category, string filename, CacheConflict conflict = CacheConflict.Exception, int maxAttempts = 3, double initialRetryDelaySeconds = 0.5, string subfolder = null)
        {
            if (filename == null)
                throw new ArgumentNullException("filename");
            Uri = null;
            FileName = filename;
            TaskId = taskId;
            Category = category;
            Conflict = conflict;
            MaxAttempts = maxAttempts;
            // The delay is stored as a TimeSpan; the default of 0.5 gives 500 milliseconds.
            InitialRetryDelay = TimeSpan.FromSeconds(initialRetryDelaySeconds);
            SubFolder = subfolder;
        }
        /// <summary>
        /// Use this constructor for downloads. The URI is mandatory, the file name may be null, and
        /// an existing cache entry is reused by default.
        /// </summary>
        public FileCacheOptions(Uri uri, string taskId, Guid? category, string filename = null, CacheConflict conflict = CacheConflict.Reuse, int maxAttempts = 3, double initialRetryDelaySeconds = 0.5, string subfolder = null)
        {
            if (uri == null)
                throw new ArgumentNullException("uri");
            Uri = uri;
            FileName = filename;
            Category = category;
            TaskId = taskId;
            Conflict = conflict;
            MaxAttempts = maxAttempts;
            InitialRetryDelay = TimeSpan.FromSeconds(initialRetryDelaySeconds);
            SubFolder = subfolder;
        }
    }
}
