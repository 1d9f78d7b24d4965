// Stand-in for Microsoft.UpdateServices.Administration (the WSUS administration API): the interfaces, small classes and
// enums the daemon uses. Enum values the daemon sends as numbers (MsrcSeverity, UpdateState, SynchronizationResult,
// UpdateInstallationState) keep the numbers of Microsoft's public documentation. The servers themselves: UpdateServer.cs.
using System;
using System.Collections.Specialized;
using System.Net;

namespace Microsoft.UpdateServices.Administration
{
    public interface IUpdateServer
    {
        string Name { get; }
        Version Version { get; }
        IUpdateServerConfiguration GetConfiguration();
        ComputerTargetGroupCollection GetComputerTargetGroups();
        IComputerTargetGroup GetComputerTargetGroup(Guid id);
        ComputerTargetCollection GetComputerTargets(ComputerTargetScope searchScope);
        int GetComputerTargetCount();
        UpdateCollection GetUpdates();
        UpdateCollection GetUpdates(UpdateScope searchScope);
        IUpdate GetUpdate(UpdateRevisionId id);
        void DeleteUpdate(Guid id);
        IPublisher GetPublisher(string sdpFile, bool signCertWithoutTimeStamp);
    }

    public interface IUpdateServerConfiguration
    {
        Guid ServerId { get; }
        /// <summary> Largest package that may be published, in MB. </summary>
        int LocalPublishingMaxCabSize { get; set; }
    }

    public interface IComputerTargetGroup
    {
        Guid Id { get; }
        string Name { get; }
        ComputerTargetCollection GetComputerTargets();
        /// <summary> Throws InvalidOperationException for All Computers, which has no parent. </summary>
        IComputerTargetGroup GetParentTargetGroup();
    }

    public interface IComputerTarget
    {
        string Id { get; }
        string FullDomainName { get; }
        IPAddress IPAddress { get; }
        DateTime LastReportedInventoryTime { get; }
        DateTime LastReportedStatusTime { get; }
        SynchronizationResult LastSyncResult { get; }
        DateTime LastSyncTime { get; }
        System.Collections.Generic.List<Guid> ComputerTargetGroupIds { get; }
        UpdateInstallationInfoCollection GetUpdateInstallationInfoPerUpdate();
        UpdateInstallationInfoCollection GetUpdateInstallationInfoPerUpdate(UpdateScope updateScope);
    }

    public interface IUpdateInstallationInfo
    {
        Guid UpdateId { get; }
        UpdateInstallationState UpdateInstallationState { get; }
    }

    public interface IUpdate
    {
        UpdateRevisionId Id { get; }
        string Title { get; }
        string Description { get; }
        bool IsApproved { get; }
        bool IsDeclined { get; }
        bool IsLatestRevision { get; }
        bool IsSuperseded { get; }
        PublicationState PublicationState { get; }
        StringCollection KnowledgebaseArticles { get; }
        StringCollection SecurityBulletins { get; }
        MsrcSeverity MsrcSeverity { get; }
        UpdateState State { get; }
        UpdateSummaryCollection GetSummaryPerComputerTargetGroup();
        UpdateApprovalCollection GetUpdateApprovals();
        UpdateApprovalCollection GetUpdateApprovals(IComputerTargetGroup computerTargetGroup);
        IUpdateApproval Approve(UpdateApprovalAction action, IComputerTargetGroup computerTargetGroup);
        IUpdateApproval Approve(UpdateApprovalAction action, IComputerTargetGroup computerTargetGroup, DateTime deadline);
        /// <summary> Writes the update's package metadata (the SDP XML of SoftwareDistributionPackage.Save) to file. </summary>
        void ExportPackageMetadata(string file);
    }

    public interface IUpdateSummary
    {
        Guid ComputerTargetGroupId { get; }
        int InstalledCount { get; }
        int FailedCount { get; }
        int DownloadedCount { get; }
        int InstalledPendingRebootCount { get; }
        int NotApplicableCount { get; }
        int NotInstalledCount { get; }
        int UnknownCount { get; }
    }

    public interface IUpdateApproval
    {
        DateTime CreationDate { get; }
        DateTime Deadline { get; }
        UpdateApprovalAction Action { get; }
        Guid ComputerTargetGroupId { get; }
        void Delete();
    }

    public interface IPublisher
    {
        event EventHandler<PublishingEventArgs> ProgressHandler;
        void PublishPackage(string sourcePath, string packageDirectoryName);
        void PublishPackage(string sourcePath, string additionalSourcePath, string packageDirectoryName, bool dualSign, string httpTimeStamp);
        void PublishSignedPackage(string sourceCabFile, string packageDirectoryName);
    }

    public class PublishingEventArgs : EventArgs
    {
        public PublishingEventArgs(PublishingProcessProgressStep step, string info, long current, long upperBound)
        {
            ProgressStep = step;
            ProgressInfo = info;
            CurrentProgress = current;
            UpperProgressBound = upperBound;
        }

        public long CurrentProgress { get; set; }
        public long UpperProgressBound { get; set; }
        public PublishingProcessProgressStep ProgressStep { get; set; }
        public string ProgressInfo { get; set; }
    }

    public class ComputerTargetScope
    {
        public bool IncludeDownstreamComputerTargets { get; set; }
    }

    /// <summary>
    /// Only UpdateSources is settable here. The real UpdateScope also filters by approval states,
    /// classifications, creation dates and other criteria, so a search with this stub cannot narrow
    /// results that way.
    /// </summary>
    public class UpdateScope
    {
        public UpdateSources UpdateSources { get; set; } = UpdateSources.All;
    }

    public class UpdateRevisionId
    {
        /// <summary> Revision 0 stands for the latest revision. </summary>
        public UpdateRevisionId(Guid updateId, int revisionNumber)
        {
            UpdateId = updateId;
            RevisionNumber = revisionNumber;
        }

        public Guid UpdateId { get; }
        public int RevisionNumber { get; }

        public override string ToString() => string.Format("{0:D}, {1}", UpdateId, RevisionNumber);
    }

    public class WsusException : Exception
    {
        public WsusException(string message) : base(message)
        {
        }
    }

    public class WsusObjectNotFoundException : WsusException
    {
        public WsusObjectNotFoundException(string message) : base(message)
        {
        }
    }

    [Flags]
    public enum UpdateSources
    {
        MicrosoftUpdate = 1,
        Other = 2,
        All = 3,
    }

    /// <summary>
    /// Only Install is listed, while the real enum also has Uninstall, NotApproved and All.
    /// </summary>
    public enum UpdateApprovalAction
    {
        Install = 0,
    }

    public enum PublicationState
    {
        Published = 0,
        Expired = 1,
    }

    public enum MsrcSeverity
    {
        Unspecified = 0,
        Low = 1,
        Moderate = 2,
        Important = 3,
        Critical = 4,
    }

    public enum UpdateState
    {
        Unknown = 0,
        LicenseAgreementNotReady = 1,
        InstallationImpossible = 2,
        NotNeeded = 3,
        NotReady = 4,
        Ready = 5,
        Canceled = 6,
        Failed = 7,
        LicenseAgreementFailed = 8,
    }

    public enum SynchronizationResult
    {
        NeverRun = 0,
        Succeeded = 1,
        Failed = 2,
        Canceled = 3,
        Unknown = 4,
    }

    public enum UpdateInstallationState
    {
        Unknown = 0,
        NotApplicable = 1,
        NotInstalled = 2,
        Downloaded = 3,
        Installed = 4,
        Failed = 5,
        InstalledPendingReboot = 6,
    }

    public enum PublishingProcessProgressStep
    {
        Initializing,
        CopyFile,
        ExpandCab,
        PublishPackage,
    }

    /// <summary>
    /// Only CriticalUpdates is listed, while the real enum has further classifications such as
    /// SecurityUpdates and Updates.
    /// </summary>
    public enum PackageUpdateClassification
    {
        CriticalUpdates,
    }

    public enum PackageType
    {
        Update,
    }

    public enum InstallationResult
    {
        Failed,
        Succeeded,
    }
}
