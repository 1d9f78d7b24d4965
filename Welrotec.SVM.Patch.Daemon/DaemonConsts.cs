/*
 * Holds the daemon's fixed names, endpoints, limits and paths, some read at run time from the
 * assembly's attributes or location. DaemonConfig clamps its poll periods to the bounds here,
 * seeds its poll period from the default delay, and compares Version to drop poll overrides tagged
 * with an older version.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Welrotec.SVM.Patch.Daemon {
    internal static class DaemonConsts {
        public const string UriScheme = "welrotec-svm-patch-daemon";

        public const string CloudSvmApiUrl = "https://csi7.patchcloud.example";
        public static readonly Uri CloudSvmApiUri = new Uri(CloudSvmApiUrl);
        public static readonly Uri TestSvmApiUri = new Uri("https://svmapi.example:8080/");

        /// <summary>
        /// Read on every access; GetCustomAttribute returns null when the file-version attribute is
        /// absent, so this would then throw rather than return null.
        /// </summary>
        public static string Version => typeof(DaemonConsts).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;

        public const string EventLogName = "Welrotec SVM Patch";
        public const string EventSourceName = "Welrotec SVM Patch Daemon";
        /// <summary>
        /// A literal backslash-joined string whose first segment is the text placeholder, not a
        /// folder resolved at run time as in SvmUserDir.
        /// </summary>
        public static readonly string DefaultLogFile = string.Join("\\", "<CommonApplicationData>", "Welrotec Software", "SVM Patch", "svmpatch.log");

        public static readonly TimeSpan CacheExpiry = TimeSpan.FromDays(15);

        // Cap the maximum file size we'll download (c. 2GB) for security reasons. In
        // practice we don't expect packages to be anywhere near this size, and the
        // transport layer can't handle it anyway.
        public const long MaxDownloadBytes = int.MaxValue;

        public const string ServiceName = "Welrotec SVM Patch Daemon";

        public const string UserAgent = "Software Vulnerability Manager Patch Daemon";

        /// <summary>
        /// A fresh value on each read: the "N" format gives 32 hex digits with no hyphens or
        /// braces.
        /// </summary>
        internal static string NewId => Guid.NewGuid().ToString("N");

        /// <summary>
        /// DaemonConfig's setters clamp both poll periods to this range, so a value of 2 seconds
        /// becomes 5 seconds and 2 days becomes 1 day; the delays below all fall inside it.
        /// </summary>
        public static readonly TimeSpan SvmMinPeriod = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan SvmMaxPeriod = TimeSpan.FromDays(1);
        public static readonly TimeSpan SvmDefaultPollDelay = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan Svm5xxPollDelay = TimeSpan.FromHours(1);
        public static readonly TimeSpan SvmDisabledPollDelay = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan SvmDisabledPollDelayMax = TimeSpan.FromHours(1);

        public static string SvmUserDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Welrotec Software", "SVM Patch");
        /// <summary>
        /// Static fields, fixed once when the type initialises, whereas SvmUserDir is recomputed on
        /// each read.
        /// </summary>
        public static string SvmCacheDir = Path.Combine(SvmUserDir, "SVMPatch Cache");
        public static string SvmSignDir = Path.Combine(SvmUserDir, "SVMPatch IO");

        public static string SvmAppDir => Path.GetDirectoryName(typeof(DaemonConsts).Assembly.Location);

        public static string AgentVendor => typeof(DaemonConsts).Assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company;

        // Used by CreatePublisherUpdate.exe
        public const string WsusVendorOverride = "Galmevik";
        public const string WsusProductOverride = "Welrotec Packages";
        public const string WsusCustomPackage = "Custom Package";

        // Used for SVM connector installation
        public const string AgentProductId = "29837";
        public const string AgentPackageName = "Deployment package for Software Vulnerability Manager Scan Agent";
        public const string AgentProductName = "Software Vulnerability Manager Scan Agent";
    }
}
