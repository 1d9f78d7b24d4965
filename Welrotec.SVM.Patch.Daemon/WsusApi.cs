/*
 * Implements IWsusApi against a live WSUS server taken from the service provider. It turns the
 * administration API's objects into the daemon's group, computer, update and statistics types.
 * Most queries return lazy LINQ sequences, so the server is contacted when a caller enumerates
 * them, and again on each enumeration. Publishing takes two calls in order: CreateSdpFile checks
 * the package size and has SdpCreator build the SDP, then PublishPackageAsync publishes it and
 * finds the new update among non-Microsoft updates. Status, export and approval calls find the
 * update through GetUpdate, which throws WsusObjectNotFoundException when it is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Welrotec.SVM.Patch.Daemon.WsusExtensions;
using Microsoft.UpdateServices.Administration;

namespace Welrotec.SVM.Patch.Daemon
{
    using Welrotec.SVM.Patch.Daemon.Serialization;
    using Welrotec.SVM.Patch.Daemon.SPS;

    internal partial class WsusApi : IWsusApi
    {
        private readonly IServiceProvider _services;
        /// <summary>
        /// The server connection that every member uses; the constructor guarantees it is not null.
        /// </summary>
        private readonly IUpdateServer _wusa;

        public WsusApi(IServiceProvider services)
        {
            _services = services;
            _wusa = UtilityExtensions.GetService<IUpdateServer>(_services);
            // Without a server the config error is logged and construction fails, so no instance
            // ever holds a null connection.
            if (_wusa == null)
            {
                DaemonLogger.Log.ConfigError("WSUS server URL not provided");
                throw new NotSupportedException("WsusApi cannot be instantiated");
            }
        }

        /// <summary>
        /// Reads the server configuration on every access; GetPackageStatus calls this once per
        /// group summary.
        /// </summary>
        public Guid ServerId => _wusa.GetConfiguration().ServerId;

        public string ServerName => _wusa.Name;

        public ServerType ServerType => ServerType.Wsus;

        public Version ServerVersion => _wusa.Version;

        public IEnumerable<TargetGroup> GetTargetGroupsList()
        {
            // ClientCount costs one more server query per group. ParentGroup is read through
            // Squash with InvalidOperationException, giving the nullable Guid that
            // GetTargetGroupsTree keys its lookup on.
            return _wusa.GetComputerTargetGroups().AsEnum().Select(group => new TargetGroup
            {
                Name = group.Name,
                Id = group.Id,
                ClientCount = group.GetComputerTargets().Count,
                ParentGroup = Squash<InvalidOperationException, IComputerTargetGroup, Guid?>(group, g => g.GetParentTargetGroup().Id)
            });
        }

        public IEnumerable<TargetGroup> GetTargetGroupsTree()
        {
            // Groups a freshly queried flat list by parent id on every call.
            return TargetGroup.Trees(GetTargetGroupsList().ToLookup(g => g.ParentGroup), null);
        }

        public IEnumerable<TargetComputer> GetTargetComputers()
        {
            // Includes computers reported through downstream servers as well as this server's own.
            var computers = _wusa.GetComputerTargets(new ComputerTargetScope { IncludeDownstreamComputerTargets = true }).AsEnum();
            return computers.Select(computer => new _TargetComputer(computer));
        }

        public int GetTargetComputerCount()
        {
            return _wusa.GetComputerTargetCount();
        }

        public IEnumerable<UpdateData> GetMicrosoftUpdates()
        {
            return GetUpdates(new UpdateScope { UpdateSources = UpdateSources.MicrosoftUpdate });
        }

        public IEnumerable<UpdateData> GetOtherUpdates()
        {
            return GetUpdates(new UpdateScope { UpdateSources = UpdateSources.Other });
        }

        public IEnumerable<UpdateData> GetUpdates(UpdateSources sources)
        {
            UpdateScope scope = null;
            // The enum's default value means no filter. The scope stays null and the unscoped
            // server query runs, instead of an UpdateScope built with that value.
            if (sources != default(UpdateSources))
            {
                scope = new UpdateScope { UpdateSources = sources };
            }
            return GetUpdates(scope);
        }

        private IEnumerable<UpdateData> GetUpdates(UpdateScope scope)
        {
            var updates = scope != null ? _wusa.GetUpdates(scope) : _wusa.GetUpdates();
            return updates.AsEnum().Select(update => new _UpdateData(update));
        }

        public IEnumerable<ComputerUpdateState> GetUpdateInstallationStatesByComputer()
        {
            // Passes the enum's default, which selects the unscoped query.
            return GetUpdateInstallationStatesByComputer(default(UpdateSources));
        }

        public IEnumerable<ComputerUpdateState> GetUpdateInstallationStatesByComputer(UpdateSources sources)
        {
            UpdateScope scope = null;
            if (sources != default(UpdateSources))
            {
                scope = new UpdateScope { UpdateSources = sources };
            }
            return GetUpdateInstallationStatesByComputer(scope);
        }

        private IEnumerable<ComputerUpdateState> GetUpdateInstallationStatesByComputer(UpdateScope scope)
        {
            var computers = _wusa.GetComputerTargets(new ComputerTargetScope { IncludeDownstreamComputerTargets = true }).AsEnum();
            // A null scope here means no source filter. Each computer is turned into a state
            // record by ComputerUpdateState.FromComputer.
            return computers.Select(computer => ComputerUpdateState.FromComputer(computer, scope));
        }

        public IEnumerable<PackageStats> GetPackageStatus(Guid updateId, int revisionNumber)
        {
            // A missing update throws here, before any enumeration. The per-group work below runs
            // only when the result is enumerated.
            var update = GetUpdate(updateId, revisionNumber);
            return update.GetSummaryPerComputerTargetGroup().AsEnum().Select(summary =>
            {
                var group = _wusa.GetComputerTargetGroup(summary.ComputerTargetGroupId);
                var stats = new PackageStats
                {
                    ServerName = ServerName,
                    ServerId = ServerId.ToString(),
                    TargetGroupId = summary.ComputerTargetGroupId,
                    TargetGroupName = group.Name
                };
                // Only the newest approval by CreationDate counts. The group is approved when that
                // approval exists and its action is Install, so an older Install followed by
                // another action reads as not approved.
                var latestApproval = update.GetUpdateApprovals(group).AsEnum()
                    .OrderByDescending(approval => approval.CreationDate)
                    .FirstOrDefault();
                stats.IsApproved = latestApproval != null && latestApproval.Action == UpdateApprovalAction.Install;
                stats.FailedCount = summary.FailedCount;
                stats.InstalledCount = summary.InstalledCount;
                stats.NotApplicableCount = summary.NotApplicableCount;
                // Pending folds four states together. For example, 2 downloaded, 1 awaiting
                // reboot, 4 not installed and 3 unknown give 10.
                stats.PendingCount = summary.DownloadedCount + summary.InstalledPendingRebootCount + summary.NotInstalledCount + summary.UnknownCount;
                return stats;
            });
        }

        public string ExportPackageMetadata(Guid updateId, int revisionNumber, string fileOrDirectory)
        {
            var update = GetUpdate(updateId, revisionNumber);
            // An existing directory gets a file name from the id in hyphenated D format, so C:\out
            // becomes C:\out\<id>.sdp. Any other path is used as the target file as is. The final
            // path is returned.
            if (Directory.Exists(fileOrDirectory))
            {
                fileOrDirectory = Path.Combine(fileOrDirectory, string.Format("{0:D}.sdp", updateId));
            }
            update.ExportPackageMetadata(fileOrDirectory);
            return fileOrDirectory;
        }

        public IFileCacheEntry CreateSdpFile(IFileCacheEntry packageFile, TaskResponse task, PublishPackageTaskData config)
        {
            DaemonLogger.Log.Trace(string.Format("CreateSdpFile({0})", packageFile.SourceUri));
            var fileSize = new FileInfo(packageFile.LocalPath).Length;
            var serverConfig = _wusa.GetConfiguration();
            // The server limit is in megabytes and the file length in bytes. A limit of 384 allows
            // up to 402,653,184 bytes. A larger file throws SpsException before any SDP is built.
            if (fileSize > serverConfig.LocalPublishingMaxCabSize * 1024 * 1024)
            {
                throw new SpsException(string.Format("{0} is larger than {1} MB", packageFile.OriginalName, serverConfig.LocalPublishingMaxCabSize));
            }
            var sdpFile = UtilityExtensions.GetService<SdpCreator>(_services).BuildSdp(packageFile, task, config);
            DaemonLogger.Log.Trace("CreateSdpFile returning: " + sdpFile.LocalPath);
            return sdpFile;
        }

        public async Task<IPackageInfo> PublishPackageAsync(IFileCacheEntry packageFile, IFileCacheEntry sdpFile, PublishPackageTaskData config)
        {
            var daemonConfig = UtilityExtensions.GetService<IDaemonConfig>(_services);
            // A blank timestamp URL turns timestamping off, both in the publisher request and in
            // the choice of publish call below.
            var noTimestamp = string.IsNullOrWhiteSpace(daemonConfig.TimestampUrl);
            var publisher = _wusa.GetPublisher(sdpFile.LocalPath, noTimestamp);
            // The logger is subscribed for the whole publish. It unsubscribes on dispose, which
            // happens only after the final update lookup.
            using (new PublisherProgressLogger(publisher, ServerName))
            {
                var packageDirectory = Path.GetDirectoryName(packageFile.LocalPath);
                // A signed package whose extension is exactly ".cab" (a case-sensitive match) is
                // published from its own file path. Anything else is published from the package's
                // directory, with the timestamp URL when one is set. The blocking publisher calls
                // run on the thread pool so they can be awaited.
                if (packageFile.IsSigned && Path.GetExtension(packageFile.LocalPath) == ".cab")
                {
                    await Task.Run(() => publisher.PublishSignedPackage(packageFile.LocalPath, null));
                }
                else if (!noTimestamp)
                {
                    await Task.Run(() => publisher.PublishPackage(packageDirectory, null, null, true, daemonConfig.TimestampUrl));
                }
                else
                {
                    await Task.Run(() => publisher.PublishPackage(packageDirectory, null));
                }
                // Finds the published update among non-Microsoft updates by package GUID; Single
                // throws if none or more than one match.
                return GetOtherUpdates().Where(update => update.Id == config.PackageGuid).Single();
            }
        }

        public void SetPackageApproval(Guid updateId, int revisionNumber, IEnumerable<string> targetGroups, out IDictionary<string, string> approvedGroups, out List<string> missingGroups, DateTime deadline = default(DateTime))
        {
            // Both outputs start null. When targetGroups is null, both stay null. approvedGroups
            // also stays null when no group gets a new approval.
            approvedGroups = null;
            missingGroups = null;
            if (targetGroups == null)
            {
                DaemonLogger.Log.Trace("No target groups to approve");
                return;
            }

            var update = GetUpdate(updateId, revisionNumber);
            DaemonLogger.Log.Trace(string.Format("Setting package approvals for {0} ({1})", update.Title, update.Id));

            // Each group string must parse as a Guid, or the Guid constructor throws. groupIds is
            // lazy, so it is parsed again for the set and again for the lookups below.
            var groupIds = targetGroups.Select(g => new Guid(g));
            var wantedGroupIds = new HashSet<Guid>(groupIds);
            // A null lookup result marks a group the server does not know. Zip pairs each result
            // with its original string by position, so missingGroups lists the strings as passed
            // in, repeats included.
            var requestedGroups = groupIds.Select(g => Squash<WsusObjectNotFoundException, Guid, IComputerTargetGroup>(g, _wusa.GetComputerTargetGroup));
            missingGroups = requestedGroups
                .Zip(targetGroups, (group, name) => Tuple.Create(group, name))
                .Where(t => t.Item1 == null)
                .Select(t => t.Item2)
                .ToList();

            // Every server group is checked, not only the requested ones, so a group left out of
            // the request loses its approvals.
            foreach (IComputerTargetGroup group in _wusa.GetComputerTargetGroups())
            {
                // A group whose approval state already matches the request is skipped. For
                // example, a requested group that is already approved is not touched and does not
                // appear in approvedGroups.
                if (wantedGroupIds.Contains(group.Id) == update.IsApprovedFor(group))
                {
                    continue;
                }

                // Existing approvals of a changed group are removed first. A wanted group then
                // ends with one new Install approval and an unwanted one with none.
                foreach (IUpdateApproval approval in update.GetUpdateApprovals(group))
                {
                    approval.Delete();
                }

                if (!wantedGroupIds.Contains(group.Id))
                {
                    DaemonLogger.Log.Trace(string.Format("Removing approvals for {0} {1}", group.Name, group.Id));
                }
                else
                {
                    DaemonLogger.Log.Trace(string.Format("Approving for {0} {1}", group.Name, group.Id));
                    // A default DateTime means no deadline.
                    if (deadline != default(DateTime))
                    {
                        update.Approve(UpdateApprovalAction.Install, group, deadline);
                    }
                    else
                    {
                        update.Approve(UpdateApprovalAction.Install, group);
                    }
                    if (approvedGroups == null)
                    {
                        approvedGroups = new Dictionary<string, string>();
                    }
                    approvedGroups.Add(group.Id.ToString(), group.Name);
                }
            }
        }

        private IUpdate GetUpdate(Guid updateId, int revisionNumber)
        {
            var update = _wusa.GetUpdate(new UpdateRevisionId(updateId, revisionNumber));
            // Turns a null lookup into WsusObjectNotFoundException that carries the id and
            // revision.
            if (update == null)
            {
                throw new WsusObjectNotFoundException(string.Format("Package {0},{1} not found", updateId, revisionNumber));
            }
            return update;
        }

        public void DeletePackage(Guid updateId, bool deletePkgFolder)
        {
            DaemonLogger.Log.Trace(string.Format("Preparing to delete package {0}", updateId));
            var update = _wusa.GetUpdate(new UpdateRevisionId(updateId, 0));
            // Every approval is deleted before the update itself is deleted.
            foreach (IUpdateApproval approval in update.GetUpdateApprovals())
            {
                DaemonLogger.Log.Trace(string.Format("Deleting {0} approval for group {1}", approval.Action, approval.ComputerTargetGroupId));
                approval.Delete();
            }
            DaemonLogger.Log.Trace("Deleting package " + update.Title);
            _wusa.DeleteUpdate(updateId);
            try
            {
                // The package folder is removed recursively from the server's
                // UpdateServicesPackages share, as \\SRV\UpdateServicesPackages\<id>. Any failure
                // there is only traced, so the update deletion above stands either way.
                if (deletePkgFolder)
                {
                    var packageFolder = Path.Combine(@"\\" + ServerName, "UpdateServicesPackages", updateId.ToString());
                    DaemonLogger.Log.Trace("Deleting package folder " + packageFolder);
                    Directory.Delete(packageFolder, true);
                }
            }
            catch (Exception ex)
            {
                DaemonLogger.Log.Trace("Error deleting package folder : " + ex.Message);
            }
        }

        /// <summary>
        /// Thins out publisher progress logging. Repeated events with the same step, bound and info
        /// only update the stored progress. A change logs the last pending value of the old phase
        /// and then the first of the new one. For example, step A at 1/10, 2/10 and 10/10, then
        /// step B at 0/5, logs A 1/10, A 10/10 and B 0/5.
        /// </summary>
        private class PublisherProgressLogger : IDisposable
        {
            private readonly string ServerName;
            private readonly IPublisher Publisher;
            private long? CurrentProgress;
            private long? UpperProgressBound;
            private PublishingProcessProgressStep? ProgressStep;
            private string ProgressInfo;
            private bool disposedValue;
            /// <summary>
            /// Starts true so that LogStored writes nothing before the first event, while the
            /// stored values are still null.
            /// </summary>
            private bool Logged = true;

            public PublisherProgressLogger(IPublisher publisher, string serverName)
            {
                Publisher = publisher;
                ServerName = serverName;
                Publisher.ProgressHandler += ProgressHandler;
            }

            private void ProgressHandler(object sender, PublishingEventArgs e)
            {
                // Same phase: keeps the latest progress without logging it yet.
                if (ProgressStep == e.ProgressStep && UpperProgressBound == e.UpperProgressBound && ProgressInfo == e.ProgressInfo)
                {
                    CurrentProgress = e.CurrentProgress;
                    Logged = false;
                    return;
                }
                LogStored();
                Save(e);
                LogStored();
            }

            private void LogStored()
            {
                if (!Logged)
                {
                    DaemonLogger.Log.PublisherProgress(CurrentProgress.Value, UpperProgressBound.Value, ProgressStep.Value, ProgressInfo, ServerName);
                }
                // Set even when nothing was written, so each stored value is logged at most once.
                Logged = true;
            }

            private void Save(PublishingEventArgs e)
            {
                CurrentProgress = e?.CurrentProgress;
                UpperProgressBound = e?.UpperProgressBound;
                ProgressStep = e?.ProgressStep;
                ProgressInfo = e?.ProgressInfo;
                Logged = false;
            }

            protected virtual void Dispose(bool disposing)
            {
                // A second Dispose does nothing.
                if (disposedValue)
                {
                    return;
                }
                if (disposing)
                {
                    // Writes the final pending value of the last phase. If no event ever arrived,
                    // Logged is still true and nothing is written.
                    if (CurrentProgress != 0 && UpperProgressBound != 0)
                    {
                        LogStored();
                    }
                    // Unsubscribing stops the publisher from calling into a disposed logger.
                    Publisher.ProgressHandler -= ProgressHandler;
                }
                disposedValue = true;
            }

            public void Dispose()
            {
                Dispose(true);
            }
        }
    }
}
