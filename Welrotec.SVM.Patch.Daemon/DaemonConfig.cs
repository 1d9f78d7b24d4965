using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Tracing;
using System.Security.Cryptography.X509Certificates;
using Welrotec.SVM.Patch.Daemon.Serialization;
using Newtonsoft.Json;

namespace Welrotec.SVM.Patch.Daemon {
    /// <summary>
    /// Daemon configuration. At startup, loaded from the Windows registry; can be saved back to it, to
    /// persist changes (typically, <see cref="SvmUserName"/>/<see cref="SvmToken"/> which are set from
    /// the SVM API).
    /// </summary>
    [RegRoot(Microsoft.Win32.RegistryHive.LocalMachine, @"Software\Welrotec")]
    class DaemonConfig : IDaemonConfig {
        protected readonly IServiceProvider _services;

        /// <summary>
        /// Backing fields let the setters clamp values to the allowed range.
        /// </summary>
        private TimeSpan _period;
        private TimeSpan? _periodOverride;

        /// <summary>
        /// SVM server. For connecting to CCI, set to <see cref="DaemonConsts.CloudSvmApiUrl"/>, the default.
        /// For connecting to an enterprise SVM install, set to the URL of the SVM server.
        /// </summary>
        [RegValue("SVMPatch", "SvmServer"), DefaultValue(DaemonConsts.CloudSvmApiUrl)]
        public Uri SvmApiUri { get; set; } = DaemonConsts.CloudSvmApiUri;
        [RegValue("SVMPatch", "WsusPkgFileCleanup"), DefaultValue(true)]
        public bool WsusPkgFileCleanup { get; set; } = true;


        /// <summary>
        /// Method by which log messages are recorded locally. SVM server messages are always logged as events.
        /// </summary>
        [RegValue("SVMPatch", "LogMethod")]
        public DaemonLogMethod LogMethod { get; set; } = DaemonLogMethod.ETW;

        /// <summary>
        /// Minimum logging level (0 = critical, 4 = trace).
        /// </summary>
        [RegValue("SVMPatch", "LogLevel")]
        public EventLevel LogLevel { get; set; } = EventLevel.Informational;

        /// <summary>
        /// Log file. Supports string expansion.
        /// </summary>
        [RegValue("SVMPatch", "LogFile")]
        public string LogFile { get; set; } = DaemonConsts.DefaultLogFile;

        /// <summary>
        /// Maximum log size in KB, after which the log file is rolled over.
        /// </summary>
        [RegValue("SVMPatch", "LogMaxKB")]
        public int LogMaxKB { get; set; } = 16384;

        /// <summary>
        /// Suffix of backup files. Supports string expansion.
        /// </summary>
        [RegValue("SVMPatch", "LogBackup")]
        public string LogBackup { get; set; } = "-yyyyMMdd-HHmm";

        /// <summary>
        /// GUID assigned by SVM on registration. (Mechanism: the CCI Admin creates a GUID, and installs it on the client
        /// as a registry value at HKEY_LOCAL_MACHINE\Software\Welrotec\GUID. On startup, if this value is not present, it is
        /// set to the CCI Admin GUID.)
        /// </summary>
        [RegValue("GUID", "GUID")]
        public string MachineGuid { get; set; }

        [RegValue("SVMPatch", "LatestPatches")]
        public bool LatestPatches { get; set; }
        [RegValue("SVMPatch", "StopTasksOnFailure"), DefaultValue(false)]
        public bool StopTasksOnFailure { get; set; }
        [RegValue("SVMPatch", "ExternalSigning"), DefaultValue(false)]
        public bool ExternalSigning { get; set; }

        /// <summary>
        /// True only with WSUS; for Intune or WS1 this is false even when ExternalSigning is set.
        /// </summary>
        public bool GetExternalSigning() => DistributionTo == DistributionSystem.WSUS && ExternalSigning;

        [RegValue("SVMPatch", "DaemonName")]
        public string DaemonName { get; set; }

        [RegValue("SVMPatch", "DaemonId")]
        public string DaemonId { get; set; }

        [RegValue("SVMPatch", "ClientId")]
        public string ClientId { get; set; }

        /// <summary>
        /// The Azure Tenant ID for the hosted application in intune. This is required authenticate and get an access token
        /// </summary>
        [RegValue("SVMPatch", "TenantId")]
        public string TenantId { get; set; }

        /// <summary>
        /// The Azure App Registration client secret required to authenticate with Intune and get an access token
        /// </summary>
        [RegValue("SVMPatch", "ClientSecret")]
        public string ClientSecret { get; set; }

        /// <summary>
        /// The Application Category of the patch
        /// </summary>
        [RegValue("SVMPatch", "AppCategory")]
        public string AppCategory { get; set; }

        [RegValue("SVMPatch", "IntuneObjectId")]
        public string IntuneObjectId { get; set; }

        /// <summary>
        /// Comma delimited azure ad groups
        /// </summary>
        [RegValue("SVMPatch", "IntuneGroups")]
        public string IntuneGroups { get; set; }

        [RegValue("SVMPatch", "MaxDetectionRules")]
        public int MaxDetectionRules { get; set; }

        [RegValue("SVMPatch", "Ws1Server")]
        public Uri Ws1ServerUri { get; set; }

        [RegValue("SVMPatch", "Ws1AuthType"), DefaultValue(AuthenticationType.Basic)]
        public AuthenticationType WS1AuthType { get; set; }

        [RegValue("SVMPatch", "Ws1UserName")]
        public string Ws1UserName { get; set; }

        [RegValue("SVMPatch", "Ws1Password")]
        public string Ws1Password { get; set; }

        [RegValue("SVMPatch", "Ws1Thumbprint")]
        public string Ws1Thumbprint { get; set; }

        [RegValue("SVMPatch", "Ws1TenantId")]
        public string Ws1TenantId { get; set; }

        [RegValue("SVMPatch", "Ws1OrgGroupId")]
        public string Ws1OrgGroupId { get; set; }

        /// <summary>
        /// Without a stored value this is WSUS, the enum's zero value.
        /// </summary>
        [RegValue("SVMPatch", "DistributionSystem")]
        public DistributionSystem DistributionTo { get; set; }
        /// <summary>
        /// Lower-case enum name, e.g. "wsus", "intune" or "ws1".
        /// </summary>
        public string DistributionSource => DistributionTo.ToString().ToLower();

        /// <summary>
        /// Out-of-range values are logged and clamped, not rejected; e.g. a period below
        /// SvmMinPeriod becomes SvmMinPeriod.
        /// </summary>
        [RegValue("SVMPatch", "SvmPollPeriod"), DefaultValue("00:10:00")]
        public TimeSpan SvmPollPeriod {
            get => _period;
            set {
                if (value < DaemonConsts.SvmMinPeriod) {
                    DaemonLogger.Log.ConfigOutOfRange("SvmPollPeriod", value.ToString(), DaemonConsts.SvmMinPeriod.ToString());
                    value = DaemonConsts.SvmMinPeriod;
                }
                if (value > DaemonConsts.SvmMaxPeriod) {
                    DaemonLogger.Log.ConfigOutOfRange("SvmPollPeriod", value.ToString(), DaemonConsts.SvmMaxPeriod.ToString());
                    value = DaemonConsts.SvmMaxPeriod;
                }
                _period = value;
            }
        }

        [RegValue("SVMPatch", "SvmPollPeriodOverride")]
        public TimeSpan? SvmPollPeriodOverride {
            get => _periodOverride;
            set {
                // Null means no override and is not clamped.
                if (value != null && value < DaemonConsts.SvmMinPeriod) {
                    DaemonLogger.Log.ConfigOutOfRange("SvmPollPeriodOverride", value.Value.ToString(), DaemonConsts.SvmMinPeriod.ToString());
                    value = DaemonConsts.SvmMinPeriod;
                }
                if (value != null && value > DaemonConsts.SvmMaxPeriod) {
                    DaemonLogger.Log.ConfigOutOfRange("SvmPollPeriodOverride", value.Value.ToString(), DaemonConsts.SvmMaxPeriod.ToString());
                    value = DaemonConsts.SvmMaxPeriod;
                }
                _periodOverride = value;
            }
        }

        [RegValue("SVMPatch", "SvmPollOverrideReason")]
        public string SvmPollOverrideReason { get; set; }

        [RegValue("SVMPatch", "SvmUserName")]
        public string SvmUserName { get; set; }
        [RegValue("SVMPatch", "SvmToken")]
        public string SvmToken { get; set; }
        [RegValue("SVMPatch", "WsusServer")]
        public Uri WsusServerUri { get; set; }
        [RegValue("SVMPatch", "WsusTargetGroups")]
        public string[] WsusTargetGroups { get; set; }

        [RegValue("SVMPatch", "TimestampUrl")]
        public string TimestampUrl { get; set; }

        [RegValue("SVMPatch", "SvmCertificate")]
        public string ServerCertificateFile { get; set; }

        [RegValue("SVMPatch", "AccountAuthToken")]
        public string AccountToken { get; set; }

        [RegValue("SVMPatch", "RefreshToken")]
        public string RefreshToken { get; set; }

        [RegValue("SVMPatch", "TempToken")]
        public string TempToken { get; set; }

        /// <summary>
        /// Time of last poll (regardless of outcome)
        /// </summary>
        [RegValue("SVMPatch", "SvmLastPolled"), DefaultValue("0001-01-01 00:00:00 +00:00")]
        public DateTimeOffset SvmLastPolled { get; set; } = DateTimeOffset.MinValue;

        /// <summary>
        /// Time of last successful poll
        /// </summary>
        [RegValue("SVMPatch", "SvmLastPollSuccess"), DefaultValue("0001-01-01 00:00:00 +00:00")]
        public DateTimeOffset SvmLastPollSuccess { get; set; } = DateTimeOffset.MinValue;

        public DaemonConfig(IServiceProvider services = null) {
            _services = services;
            // Assigned through the setter, so the default is clamped like any loaded value.
            SvmPollPeriod = DaemonConsts.SvmDefaultPollDelay;
        }

        public static DaemonConfig Load(IServiceProvider services) {
            var config = new DaemonConfig(services);
            config.Load();
            return config;
        }

        /// <summary>
        /// After loading, a stored override is cleared if it came from a server 5xx backoff or if
        /// its tag is a version older than the running one.
        /// </summary>
        public virtual void Load() {
            RegSerializer.Load(this);
            if (SvmPollPeriodOverride != null) {
                // A 5xx backoff does not outlast a restart; clearing it also saves.
                if (SvmPollOverrideReason == "Server5xx") {
                    OverrideSvmPoll(null, null, null);
                } else if (Version.TryParse(SvmPollOverrideReason, out var tagVersion) && tagVersion < new Version(DaemonConsts.Version)) {
                    DaemonLogger.Log.UpgradedVersion(SvmPollOverrideReason, DaemonConsts.Version, SvmPollPeriod.ToString());
                    SvmPollOverrideReason = null;
                    SvmPollPeriodOverride = null;
                    // Saved so that the cleared override stays cleared on the next start.
                    Save();
                }
            }
        }

        /// <summary>
        /// A null tag bypasses the tag check. Repeated delays under the same tag add up: an active
        /// 5-minute override plus a 5-minute delay gives 10 minutes, capped at cumulativeMaxDelay
        /// and then clamped by the setter.
        /// </summary>
        public void OverrideSvmPoll(string tag, TimeSpan? delay = null, TimeSpan? cumulativeMaxDelay = null) {
            if (SvmPollOverrideReason != null && tag != null && SvmPollOverrideReason != tag) {
                DaemonLogger.Log.Trace($"Ignoring mismatched delay tag '{tag}' (currently {SvmPollOverrideReason})");
                return;
            }
            if (delay == null) {
                if (SvmPollPeriodOverride != null) {
                    DaemonLogger.Log.Trace($"Removing poll override {SvmPollOverrideReason} of {SvmPollPeriodOverride}");
                }
                SvmPollPeriodOverride = null;
                SvmPollOverrideReason = null;
            } else {
                var pollDelay = delay.Value;
                // Only a matching non-null tag adds up; a new tag starts from its own delay.
                if (SvmPollOverrideReason == tag && tag != null) {
                    pollDelay += SvmPollPeriodOverride ?? TimeSpan.Zero;
                }
                if (cumulativeMaxDelay != null && pollDelay > cumulativeMaxDelay.Value) {
                    pollDelay = cumulativeMaxDelay.Value;
                }
                DaemonLogger.Log.Trace($"Setting poll override {tag} of {SvmPollPeriodOverride}");
                SvmPollPeriodOverride = pollDelay;
                SvmPollOverrideReason = tag;
            }
            // Every accepted call saves, including a removal when no override was set.
            Save();
        }

        public virtual void Save() => RegSerializer.Save(this);
        /// <summary>
        /// Loading fills in defaults, and saving writes every value back, so all settings appear in
        /// the registry.
        /// </summary>
        public static void Init(IServiceProvider services) => Load(services).Save();

        public void LogConfiguration() {
            var config = new Dictionary<string, string>();
            // Collected in a dictionary, so value names must be unique or Add throws.
            RegSerializer.LogValues(this, (name, value) => config.Add(name, value), false, true);
            DaemonLogger.Log.DumpConfiguration(DaemonConsts.Version, JsonConvert.SerializeObject(config, Formatting.Indented));
        }
    };
}
