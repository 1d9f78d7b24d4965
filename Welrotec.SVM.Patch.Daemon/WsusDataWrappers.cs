/*
 * Adapts WSUS administration objects to the daemon's serializable types. Each constructor copies
 * the values the daemon reports into the base type's properties once, and keeps the source object
 * in a private field that JSON serialization skips. Copied values do not follow later changes on
 * the server. Only the update wrapper goes back to its source, querying per-group summaries live
 * when asked.
 */
using System.Collections.Generic;
using System.Linq;
using Welrotec.SVM.Patch.Daemon.WsusExtensions;
using Microsoft.UpdateServices.Administration;
using Newtonsoft.Json;

namespace Welrotec.SVM.Patch.Daemon
{
    using Welrotec.SVM.Patch.Daemon.Serialization;

    internal class _TargetComputer : TargetComputer
    {
        [JsonIgnore]
        private readonly IComputerTarget _computer;

        public _TargetComputer(IComputerTarget computer)
        {
            _computer = computer;
            FullName = computer.FullDomainName;
            Id = computer.Id;
            // The address is stored as text.
            IPAddress = computer.IPAddress.ToString();
            LastReportedInventoryTime = computer.LastReportedInventoryTime;
            LastReportedStatusTime = computer.LastReportedStatusTime;
            LastSyncResult = computer.LastSyncResult;
            LastSyncTime = computer.LastSyncTime;
            TargetGroupIds = computer.ComputerTargetGroupIds;
        }
    }

    internal class _UpdateData : UpdateData
    {
        [JsonIgnore]
        private readonly IUpdate _update;

        public _UpdateData(IUpdate update)
        {
            _update = update;
            // Id and Revision come from the update's revision id, the same pair that
            // WsusApi.GetUpdate uses to look updates up.
            Id = update.Id.UpdateId;
            Revision = update.Id.RevisionNumber;
            Title = update.Title;
            Description = update.Description;
            IsApproved = update.IsApproved;
            IsDeclined = update.IsDeclined;
            IsLatestRevision = update.IsLatestRevision;
            IsSuperseded = update.IsSuperseded;
            // Expired is derived from the publication state, not copied.
            IsExpired = update.PublicationState == PublicationState.Expired;
            KnowledgebaseArticles = update.KnowledgebaseArticles;
            MsrcSeverity = update.MsrcSeverity;
            SecurityBulletins = update.SecurityBulletins;
            State = update.State;
        }

        public IEnumerable<UpdateSummary> GetSummaryByGroup()
        {
            // Queries the server again on each enumeration and wraps every group summary.
            return _update.GetSummaryPerComputerTargetGroup().AsEnum().Select(summary => new _UpdateSummary(summary));
        }
    }

    internal class _UpdateSummary : UpdateSummary
    {
        [JsonIgnore]
        private readonly IUpdateSummary _summary;

        public _UpdateSummary(IUpdateSummary summary)
        {
            _summary = summary;
            TargetGroupId = summary.ComputerTargetGroupId;
            InstalledCount = summary.InstalledCount;
            FailedCount = summary.FailedCount;
            DownloadedCount = summary.DownloadedCount;
            // Takes the installed-pending-reboot count.
            PendingRebootCount = summary.InstalledPendingRebootCount;
            NotApplicableCount = summary.NotApplicableCount;
            NotInstalledCount = summary.NotInstalledCount;
            UnknownCount = summary.UnknownCount;
        }
    }
}
