/*
 * Declares the daemon's configuration contract. It covers log destinations, the distribution
 * target, and IDaemonConfig. IDaemonConfig exposes settings for the SVM service, WSUS, Intune and
 * Workspace ONE. The read-write members hold state such as tokens, daemon identity and poll
 * timing, which callers update and persist through Save.
 */
using System;
using System.Diagnostics.Tracing;
using System.IO;
using Welrotec.SVM.Patch.Daemon.Serialization;
using Welrotec.SVM.Patch.Daemon.SPS;

namespace Welrotec.SVM.Patch.Daemon
{
	/// <summary>
	/// Flags: values combine bitwise, so File | EventLog is 0b1010 and selects both; None (0)
	/// selects no destination.
	/// </summary>
	[Flags]
	enum DaemonLogMethod
	{
		None       = 0b0000,
		ETW        = 0b0001,
		EventLog   = 0b0010,
		Trace      = 0b0100,
		File       = 0b1000,
	}

	/// <summary>
	/// Each member's Description attribute carries a display name, separate from the enum
	/// identifier.
	/// </summary>
	enum DistributionSystem
	{
		[System.ComponentModel.Description("Windows Server Update Services (WSUS)")]
		WSUS = 0,
		[System.ComponentModel.Description("Microsoft Intune")]
		Intune = 1,
		[System.ComponentModel.Description("VMWare Workspace ONE")]
		WS1 = 2
	}

	interface IDaemonConfig
	{
		Uri SvmApiUri { get; }
		Uri WsusServerUri { get; }
		string[] WsusTargetGroups { get; }
		bool WsusPkgFileCleanup { get; }
		string ServerCertificateFile { get; }
		string AccountToken { get; }
		DaemonLogMethod LogMethod { get; }
		EventLevel LogLevel { get; }
		string LogFile { get; }
		int LogMaxKB { get; }
		string LogBackup { get; }
		string TimestampUrl { get; }
		bool LatestPatches { get; }
		bool StopTasksOnFailure { get; }
		bool ExternalSigning { get; }

		// not from config, saved elsewhere
		bool GetExternalSigning();
		string RefreshToken { get; set; }
		string TempToken { get; set; }
		string MachineGuid { get; set; }
		string DaemonName { get; }
		string DaemonId { get; set; }
		string SvmToken { get; set; }
		TimeSpan SvmPollPeriod { get; set; }
		/// <summary>
		/// Nullable, so null is a valid value meaning no override period is set.
		/// </summary>
		TimeSpan? SvmPollPeriodOverride { get; set; }
		string SvmPollOverrideReason { get; set; }
		DateTimeOffset SvmLastPolled { get; set; }
		DateTimeOffset SvmLastPollSuccess { get; set; }

		string ClientId { get; }
		string TenantId { get; }
		string ClientSecret { get; }
		string AppCategory { get; }
		string IntuneObjectId { get; }
		string IntuneGroups { get; }
		int MaxDetectionRules { get; }
		DistributionSystem DistributionTo { get; }
		string DistributionSource { get; }

		Uri Ws1ServerUri { get; }
		AuthenticationType WS1AuthType { get; }
		string Ws1UserName { get; }
		string Ws1Password { get; }
		string Ws1Thumbprint { get; }
		string Ws1TenantId { get; }
		string Ws1OrgGroupId { get; }

		void Load();
		void Save();
		void LogConfiguration();
		/// <summary>
		/// Both delays are optional and default to null; tag is a caller-supplied label.
		/// </summary>
		void OverrideSvmPoll(string tag, TimeSpan? delay = null, TimeSpan? cumulativeMaxDelay = null);
	}
}
