/*
 * Holds the daemon's fixed settings, a certificate lookup and an enum wrapper. DaemonConsts mixes
 * compile-time constants, read-only values built once when the type is first used, and properties
 * that are recomputed on every read from the executing assembly or the environment.
 * DaemonConfigUtility searches the local machine's personal certificate store for a
 * client-authentication certificate by thumbprint. EnumString pairs an enum value with the text of
 * its Description attribute so that it can be written and read as a string.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Welrotec.SVM.Patch.Daemon
{
    /// <summary>
    /// Daemon constants
    /// </summary>
    static class DaemonConsts
    {
        /// <summary>
        /// Read from the assembly's file-version attribute on every access; the assembly must carry
        /// that attribute or reading the property throws.
        /// </summary>
        public static string Version { get { return typeof(DaemonConsts).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version; } }

        public const    string              UriScheme               = "welrotec-svm-patch-daemon";

        public const    string              CloudSvmApiUrl          = "https://svmapi.patchservice.example";
        public static   readonly Uri        CloudSvmApiUri          = new Uri(CloudSvmApiUrl);

        public static   readonly Uri        TestSvmApiUri           = new Uri("https://svmapi:8080/");

        public static   readonly string     DefaultLogFile          = String.Join("\\", "<CommonApplicationData>", "Welrotec Software", "SVM Patch", "svmpatch.log");

        public static   readonly TimeSpan   CacheExpiry             = TimeSpan.FromDays(15);

        public static   readonly TimeSpan   SvmMinPeriod            = TimeSpan.FromSeconds(5);
        public static   readonly TimeSpan   SvmMaxPeriod            = TimeSpan.FromDays(1);
        public static   readonly TimeSpan   SvmDefaultPollDelay     = TimeSpan.FromMinutes(5);
        public static   readonly TimeSpan   Svm5xxPollDelay         = TimeSpan.FromHours(1);   // retry in 1h for a 50x SVM error
        public static   readonly TimeSpan   SvmDisabledPollDelay    = TimeSpan.FromMinutes(10);
        public static   readonly TimeSpan   SvmDisabledPollDelayMax = TimeSpan.FromHours(1);

        public const    string              EventLogName            = "Welrotec SVM Patch";
        public const    string              EventSourceName         = "Welrotec SVM Patch Daemon";

        /// <summary>
        /// Int32.MaxValue held as a long, which is 2,147,483,647 bytes, one byte short of 2 GiB.
        /// </summary>
        public const    long                MaxDownloadBytes        = Int32.MaxValue;

        public const    string              ServiceName             = "Welrotec SVM Patch Daemon";
        public const    string              UserAgent               = "Software Vulnerability Manager Patch Daemon";
        public const    string              AgentProductId          = "29837";
        public const    string              AgentPackageName        = "Deployment package for Software Vulnerability Manager Scan Agent";
        public const    string              AgentProductName        = "Software Vulnerability Manager Scan Agent";
        public const    string              WsusVendorOverride      = "Galmevik";
        public const    string              WsusProductOverride     = "Welrotec Packages";
        public const    string              WsusCustomPackage       = "Custom Package";

        public static string AgentVendor { get { return typeof(DaemonConsts).Assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company;  } }

        /// <summary>
        /// Directory of the loaded assembly file, so it follows wherever the daemon is installed.
        /// </summary>
        public static string SvmAppDir { get { return Path.GetDirectoryName(typeof(DaemonConsts).Assembly.Location); } }
        public static string SvmUserDir { get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Welrotec Software", "SVM Patch");
            }
        }
        /// <summary>
        /// Unlike SvmUserDir, these two are plain static fields set once when the class is
        /// initialised, so later reads do not see changes to the environment, and any code may
        /// reassign them.
        /// </summary>
        public static string SvmCacheDir        = Path.Combine(SvmUserDir, "SVMPatch Cache");
        public static string SvmSignDir         = Path.Combine(SvmUserDir, "SVMPatch IO");

        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens, and each read produces a fresh value.
        /// </summary>
        internal static string NewId { get { return Guid.NewGuid().ToString("N"); } }
    }

    class DaemonConfigUtility
    {
        /// <summary>
        /// Find a certificate for use when performing client authentication
        /// to SVM.
        /// </summary>
        public static X509Certificate2 FindCertificate(string thumbprint)
        {
            // Searches only the LocalMachine personal (My) store, opened read-only; the first
            // certificate whose thumbprint matches ignoring case is returned, or null if none
            // matches.
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            var result = store.Certificates.OfType<X509Certificate2>().FirstOrDefault(x => string.Equals(x.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
            store.Close();
            return result;
        }
    }


    /// <summary>
    /// An enum to be serialized and deserialized as a string
    /// </summary>
    public struct EnumString<TEnum>
    {
        public TEnum Value;
        public string Text;

        /// <summary>
        /// Text is fixed here; a default instance made without this constructor has Text null, so
        /// ToString returns null.
        /// </summary>
        public EnumString(TEnum value)
        {
            Value = value;
            Text = ToDescriptionString(value);
        }
        public override string ToString() => Text;

        static string ToDescriptionString(TEnum value)
        {
            // Looks up the enum field named by value.ToString(), so value must be a single named
            // member; the first Description attribute supplies the text, and a member without one
            // yields an empty string.
            var attributes = (DescriptionAttribute[])value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes.Length == 0)
                return string.Empty;
            return attributes[0].Description;
        }
    }
}
