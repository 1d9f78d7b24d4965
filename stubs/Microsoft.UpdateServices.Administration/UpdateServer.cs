// Stand-in for a WSUS server reached through Microsoft.UpdateServices.Administration.AdminProxy. The state lives in memory,
// one server per name for the whole process: AdminProxy.GetUpdateServer(name, ...) hands out the same server for the
// same name (case-insensitive; secure flag and port are not used). A new server holds WSUS's default groups
// "All Computers" and, below it, "Unassigned Computers" (with WSUS's well-known ids), no computers and no updates.
// Servers are never dropped, so tests that need an empty server use a name of their own.
//
// For tests, the server object (cast IUpdateServer to UpdateServer) also offers:
//   IComputerTargetGroup CreateComputerTargetGroup(string name[, IComputerTargetGroup parentGroup])
//       a new group below All Computers (or below parentGroup);
//   ComputerTarget AddComputerTarget(string fullDomainName, string ipAddress, params IComputerTargetGroup[] groups)
//       a computer in those groups (in Unassigned Computers when none is given); every computer is in All Computers.
//       ComputerTarget.SetUpdateInstallationState(updateId, state) records what the computer reported for an update
//       (updates it reported nothing for count as Unknown); its sync/report times and LastSyncResult are settable.
//   GetConfiguration().LocalPublishingMaxCabSize can be set (default 384 MB).
// Published updates: GetUpdate(...) returns an Update whose Package is the SoftwareDistributionPackage read back from the
// published SDP file, with ContentFiles (the installable files taken from the source folder or the signed cabinet) and
// PublishedSigned. new SoftwareDistributionPackage(path) reads any SDP file the daemon saved or ExportPackageMetadata wrote.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;

namespace Microsoft.UpdateServices.Administration
{
    public class AdminProxy
    {
        private static readonly Dictionary<string, UpdateServer> Servers = new Dictionary<string, UpdateServer>(StringComparer.OrdinalIgnoreCase);

        public static IUpdateServer GetUpdateServer(string serverName, bool useSecureConnection)
        {
            return GetUpdateServer(serverName, useSecureConnection, useSecureConnection ? 8531 : 8530);
        }

        public static IUpdateServer GetUpdateServer(string serverName, bool useSecureConnection, int portNumber)
        {
            lock (Servers)
            {
                if (!Servers.TryGetValue(serverName, out var server))
                {
                    server = new UpdateServer(serverName);
                    Servers.Add(serverName, server);
                }
                return server;
            }
        }
    }

    public class UpdateServer : IUpdateServer
    {
        private static readonly Guid AllComputersId = new Guid("a0a08746-4dbe-4a37-9adf-9e7652c0b421");
        private static readonly Guid UnassignedComputersId = new Guid("b73ca6ed-5727-47f3-84de-015e03f6a88a");

        internal readonly object Sync = new object();
        internal readonly List<ComputerTargetGroup> Groups = new List<ComputerTargetGroup>();
        internal readonly List<ComputerTarget> Computers = new List<ComputerTarget>();
        internal readonly List<Update> Updates = new List<Update>();
        private readonly Configuration _configuration = new Configuration();

        internal UpdateServer(string name)
        {
            Name = name;
            var all = new ComputerTargetGroup(this, AllComputersId, "All Computers", null);
            Groups.Add(all);
            Groups.Add(new ComputerTargetGroup(this, UnassignedComputersId, "Unassigned Computers", all));
        }

        public string Name { get; }

        public Version Version { get; } = new Version(10, 0, 17763, 1);

        public IUpdateServerConfiguration GetConfiguration() => _configuration;

        public ComputerTargetGroupCollection GetComputerTargetGroups()
        {
            lock (Sync) return new ComputerTargetGroupCollection(Groups);
        }

        public IComputerTargetGroup GetComputerTargetGroup(Guid id)
        {
            lock (Sync)
            {
                return Groups.FirstOrDefault(g => g.Id == id)
                    ?? throw new WsusObjectNotFoundException(string.Format("Computer target group {0} not found on {1}", id, Name));
            }
        }

        public ComputerTargetCollection GetComputerTargets(ComputerTargetScope searchScope)
        {
            lock (Sync) return new ComputerTargetCollection(Computers);
        }

        public int GetComputerTargetCount()
        {
            lock (Sync) return Computers.Count;
        }

        public UpdateCollection GetUpdates() => GetUpdates(new UpdateScope());

        public UpdateCollection GetUpdates(UpdateScope searchScope) => new UpdateCollection(UpdatesIn(searchScope));

        /// <summary> Every update here was published locally, so its source is Other. </summary>
        internal List<Update> UpdatesIn(UpdateScope scope)
        {
            lock (Sync) return (scope.UpdateSources & UpdateSources.Other) != 0 ? Updates.ToList() : new List<Update>();
        }

        public IUpdate GetUpdate(UpdateRevisionId id)
        {
            lock (Sync)
            {
                return Updates.FirstOrDefault(u => u.Id.UpdateId == id.UpdateId && (id.RevisionNumber == 0 || u.Id.RevisionNumber == id.RevisionNumber))
                    ?? throw new WsusObjectNotFoundException(string.Format("Update {0} not found on {1}", id, Name));
            }
        }

        public void DeleteUpdate(Guid id)
        {
            lock (Sync)
            {
                if (Updates.RemoveAll(u => u.Id.UpdateId == id) == 0)
                {
                    throw new WsusObjectNotFoundException(string.Format("Update {0} not found on {1}", id, Name));
                }
            }
        }

        public IPublisher GetPublisher(string sdpFile, bool signCertWithoutTimeStamp) => new Publisher(this, sdpFile);

        internal void Add(Update update)
        {
            lock (Sync)
            {
                if (Updates.Any(u => u.Id.UpdateId == update.Id.UpdateId))
                {
                    throw new InvalidOperationException(string.Format("Update {0} is already published on {1}", update.Id.UpdateId, Name));
                }
                Updates.Add(update);
            }
        }

        public IComputerTargetGroup CreateComputerTargetGroup(string name) => CreateComputerTargetGroup(name, GetComputerTargetGroup(AllComputersId));

        public IComputerTargetGroup CreateComputerTargetGroup(string name, IComputerTargetGroup parentGroup)
        {
            lock (Sync)
            {
                var group = new ComputerTargetGroup(this, Guid.NewGuid(), name, (ComputerTargetGroup)parentGroup);
                Groups.Add(group);
                return group;
            }
        }

        public ComputerTarget AddComputerTarget(string fullDomainName, string ipAddress, params IComputerTargetGroup[] groups)
        {
            var groupIds = new List<Guid> { AllComputersId };
            groupIds.AddRange(groups.Length > 0 ? groups.Select(g => g.Id) : new[] { UnassignedComputersId });
            var computer = new ComputerTarget(this, fullDomainName, IPAddress.Parse(ipAddress), groupIds);
            lock (Sync) Computers.Add(computer);
            return computer;
        }

        private class Configuration : IUpdateServerConfiguration
        {
            public Guid ServerId { get; } = Guid.NewGuid();
            public int LocalPublishingMaxCabSize { get; set; } = 384;
        }
    }

    public class ComputerTargetGroup : IComputerTargetGroup
    {
        private readonly UpdateServer _server;
        private readonly ComputerTargetGroup _parent;

        internal ComputerTargetGroup(UpdateServer server, Guid id, string name, ComputerTargetGroup parent)
        {
            _server = server;
            Id = id;
            Name = name;
            _parent = parent;
        }

        public Guid Id { get; }
        public string Name { get; }

        public ComputerTargetCollection GetComputerTargets() => new ComputerTargetCollection(Members());

        public IComputerTargetGroup GetParentTargetGroup()
        {
            return _parent ?? throw new InvalidOperationException(Name + " has no parent group");
        }

        internal List<ComputerTarget> Members()
        {
            lock (_server.Sync) return _server.Computers.Where(c => c.ComputerTargetGroupIds.Contains(Id)).ToList();
        }
    }

    public class ComputerTarget : IComputerTarget
    {
        private readonly UpdateServer _server;
        private readonly Dictionary<Guid, UpdateInstallationState> _states = new Dictionary<Guid, UpdateInstallationState>();

        internal ComputerTarget(UpdateServer server, string fullDomainName, IPAddress ipAddress, List<Guid> groupIds)
        {
            _server = server;
            Id = Guid.NewGuid().ToString();
            FullDomainName = fullDomainName;
            IPAddress = ipAddress;
            ComputerTargetGroupIds = groupIds;
        }

        public string Id { get; }
        public string FullDomainName { get; }
        public IPAddress IPAddress { get; }
        public DateTime LastReportedInventoryTime { get; set; }
        public DateTime LastReportedStatusTime { get; set; }
        public SynchronizationResult LastSyncResult { get; set; }
        public DateTime LastSyncTime { get; set; }
        public List<Guid> ComputerTargetGroupIds { get; }

        public void SetUpdateInstallationState(Guid updateId, UpdateInstallationState state)
        {
            lock (_server.Sync) _states[updateId] = state;
        }

        internal UpdateInstallationState StateOf(Guid updateId)
        {
            lock (_server.Sync) return _states.TryGetValue(updateId, out var state) ? state : UpdateInstallationState.Unknown;
        }

        public UpdateInstallationInfoCollection GetUpdateInstallationInfoPerUpdate() => GetUpdateInstallationInfoPerUpdate(new UpdateScope());

        public UpdateInstallationInfoCollection GetUpdateInstallationInfoPerUpdate(UpdateScope updateScope)
        {
            return new UpdateInstallationInfoCollection(_server.UpdatesIn(updateScope)
                .Select(u => new InstallationInfo(u.Id.UpdateId, StateOf(u.Id.UpdateId))));
        }

        private class InstallationInfo : IUpdateInstallationInfo
        {
            public InstallationInfo(Guid updateId, UpdateInstallationState state)
            {
                UpdateId = updateId;
                UpdateInstallationState = state;
            }

            public Guid UpdateId { get; }
            public UpdateInstallationState UpdateInstallationState { get; }
        }
    }

    public class Update : IUpdate
    {
        private readonly UpdateServer _server;
        private readonly List<Approval> _approvals = new List<Approval>();

        internal Update(UpdateServer server, SoftwareDistributionPackage package, IList<string> contentFiles, bool publishedSigned)
        {
            _server = server;
            Package = package;
            ContentFiles = contentFiles;
            PublishedSigned = publishedSigned;
            Id = new UpdateRevisionId(package.PackageId, 1);
        }

        /// <summary> The package as read back from the published SDP file. </summary>
        public SoftwareDistributionPackage Package { get; }
        /// <summary> Names of the installable files published with the package. </summary>
        public IList<string> ContentFiles { get; }
        /// <summary> Published with PublishSignedPackage (a signed cabinet) rather than PublishPackage. </summary>
        public bool PublishedSigned { get; }

        public UpdateRevisionId Id { get; }
        public string Title => Package.Title;
        public string Description => Package.Description;
        public bool IsApproved => Approvals().Any(a => a.Action == UpdateApprovalAction.Install);
        public bool IsDeclined => false;
        public bool IsLatestRevision => true;
        public bool IsSuperseded => false;
        public PublicationState PublicationState => PublicationState.Published;
        public StringCollection KnowledgebaseArticles => new StringCollection();
        public MsrcSeverity MsrcSeverity => MsrcSeverity.Unspecified;
        public UpdateState State => IsApproved ? UpdateState.Ready : UpdateState.NotNeeded;

        public StringCollection SecurityBulletins
        {
            get
            {
                var bulletins = new StringCollection();
                if (!string.IsNullOrEmpty(Package.SecurityBulletinId))
                {
                    bulletins.Add(Package.SecurityBulletinId);
                }
                return bulletins;
            }
        }

        public UpdateSummaryCollection GetSummaryPerComputerTargetGroup()
        {
            lock (_server.Sync)
            {
                return new UpdateSummaryCollection(_server.Groups.Select(g =>
                    new Summary(g.Id, g.Members().Select(c => c.StateOf(Id.UpdateId)).ToList())));
            }
        }

        public UpdateApprovalCollection GetUpdateApprovals() => new UpdateApprovalCollection(Approvals());

        public UpdateApprovalCollection GetUpdateApprovals(IComputerTargetGroup computerTargetGroup)
        {
            return new UpdateApprovalCollection(Approvals().Where(a => a.ComputerTargetGroupId == computerTargetGroup.Id));
        }

        public IUpdateApproval Approve(UpdateApprovalAction action, IComputerTargetGroup computerTargetGroup)
        {
            return Approve(action, computerTargetGroup, DateTime.MaxValue);
        }

        /// <summary> An approval replaces the group's earlier approval of this update. </summary>
        public IUpdateApproval Approve(UpdateApprovalAction action, IComputerTargetGroup computerTargetGroup, DateTime deadline)
        {
            lock (_server.Sync)
            {
                _approvals.RemoveAll(a => a.ComputerTargetGroupId == computerTargetGroup.Id);
                var approval = new Approval(this, action, computerTargetGroup.Id, deadline);
                _approvals.Add(approval);
                return approval;
            }
        }

        public void ExportPackageMetadata(string file) => Package.Save(file);

        private List<Approval> Approvals()
        {
            lock (_server.Sync) return _approvals.ToList();
        }

        private class Approval : IUpdateApproval
        {
            private readonly Update _update;

            public Approval(Update update, UpdateApprovalAction action, Guid groupId, DateTime deadline)
            {
                _update = update;
                Action = action;
                ComputerTargetGroupId = groupId;
                Deadline = deadline;
                CreationDate = DateTime.UtcNow;
            }

            public DateTime CreationDate { get; }
            public DateTime Deadline { get; }
            public UpdateApprovalAction Action { get; }
            public Guid ComputerTargetGroupId { get; }

            public void Delete()
            {
                lock (_update._server.Sync) _update._approvals.Remove(this);
            }
        }

        private class Summary : IUpdateSummary
        {
            public Summary(Guid groupId, List<UpdateInstallationState> states)
            {
                ComputerTargetGroupId = groupId;
                InstalledCount = states.Count(s => s == UpdateInstallationState.Installed);
                FailedCount = states.Count(s => s == UpdateInstallationState.Failed);
                DownloadedCount = states.Count(s => s == UpdateInstallationState.Downloaded);
                InstalledPendingRebootCount = states.Count(s => s == UpdateInstallationState.InstalledPendingReboot);
                NotApplicableCount = states.Count(s => s == UpdateInstallationState.NotApplicable);
                NotInstalledCount = states.Count(s => s == UpdateInstallationState.NotInstalled);
                UnknownCount = states.Count(s => s == UpdateInstallationState.Unknown);
            }

            public Guid ComputerTargetGroupId { get; }
            public int InstalledCount { get; }
            public int FailedCount { get; }
            public int DownloadedCount { get; }
            public int InstalledPendingRebootCount { get; }
            public int NotApplicableCount { get; }
            public int NotInstalledCount { get; }
            public int UnknownCount { get; }
        }
    }
}
