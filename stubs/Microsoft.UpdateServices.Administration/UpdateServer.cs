// Stand-in for a WSUS server reached through Microsoft.UpdateServices.Administration.AdminProxy. Each server keeps its
// state in one XML file, <root>/<server name>.xml (ServerState.cs), where root is the folder that the environment
// variable WSUS_STANDIN_ROOT names (default: wsus-standin under the temp folder), so that every process that connects to
// a server name (the daemon, its command line, StandIns, tests) sees the same server, as with a real WSUS. Every call
// reads the file again when it changed, and every change is saved (written to a new file, then renamed over the old one)
// before the call returns. Server names are case-insensitive; secure flag and port are not used. A server without a file
// starts with a new server id and WSUS's default groups "All Computers" and, below it, "Unassigned Computers" (with
// WSUS's well-known ids), no computers and no updates.
//
// What a WSUS administrator and the client computers would do (StandIns, tests): cast IUpdateServer to UpdateServer:
//   IComputerTargetGroup CreateComputerTargetGroup(string name[, IComputerTargetGroup parentGroup])
//       a new group below All Computers (or below parentGroup);
//   ComputerTarget AddComputerTarget(string fullDomainName, string ipAddress, params IComputerTargetGroup[] groups)
//       a computer in those groups (in Unassigned Computers when none is given); every computer is in All Computers.
//       ComputerTarget.SetUpdateInstallationState(updateId, state) records what the computer reported for an update
//       (updates it reported nothing for count as Unknown).
//   GetConfiguration().LocalPublishingMaxCabSize can be set (default 384 MB; kept in the process only).
// Published updates: GetUpdate(...) returns an Update whose Package is the SoftwareDistributionPackage read back from the
// published SDP file, with ContentFiles (the installable files taken from the source folder or the signed cabinet) and
// PublishedSigned. new SoftwareDistributionPackage(path) reads any SDP file the daemon saved or ExportPackageMetadata wrote.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Serialization;

namespace Microsoft.UpdateServices.Administration
{
    public class AdminProxy
    {
        /// <summary> Environment variable naming the folder of the servers' state files </summary>
        public const string RootVariable = "WSUS_STANDIN_ROOT";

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
                    var root = Environment.GetEnvironmentVariable(RootVariable) ?? Path.Combine(Path.GetTempPath(), "wsus-standin");
                    server = new UpdateServer(serverName, Path.Combine(root, serverName.ToLowerInvariant() + ".xml"));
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
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ServerState));

        private readonly object _sync = new object();
        private readonly string _file;
        private readonly Configuration _configuration;
        private ServerState _state;
        private string _saved;

        internal UpdateServer(string name, string file)
        {
            Name = name;
            _file = file;
            _configuration = new Configuration(this);
        }

        public string Name { get; }

        public Version Version { get; } = new Version(10, 0, 17763, 1);

        public IUpdateServerConfiguration GetConfiguration() => _configuration;

        public ComputerTargetGroupCollection GetComputerTargetGroups()
        {
            return new ComputerTargetGroupCollection(Read(s => s.Groups.Select(g => new ComputerTargetGroup(this, g)).ToList()));
        }

        public IComputerTargetGroup GetComputerTargetGroup(Guid id)
        {
            return Read(s => s.Groups.Where(g => g.Id == id).Select(g => new ComputerTargetGroup(this, g)).FirstOrDefault())
                ?? throw new WsusObjectNotFoundException(string.Format("Computer target group {0} not found on {1}", id, Name));
        }

        public ComputerTargetCollection GetComputerTargets(ComputerTargetScope searchScope)
        {
            return new ComputerTargetCollection(Read(s => s.Computers.Select(c => new ComputerTarget(this, c)).ToList()));
        }

        public int GetComputerTargetCount() => Read(s => s.Computers.Count);

        public UpdateCollection GetUpdates() => GetUpdates(new UpdateScope());

        public UpdateCollection GetUpdates(UpdateScope searchScope)
        {
            return new UpdateCollection(Read(s => UpdatesIn(s, searchScope).Select(u => new Update(this, u)).ToList()));
        }

        /// <summary> Every update here was published locally, so its source is Other. </summary>
        internal static IEnumerable<UpdateRecord> UpdatesIn(ServerState state, UpdateScope scope)
        {
            return (scope.UpdateSources & UpdateSources.Other) != 0 ? state.Updates : Enumerable.Empty<UpdateRecord>();
        }

        /// <summary> Every update has revision 1; revision 0 stands for the latest. </summary>
        public IUpdate GetUpdate(UpdateRevisionId id)
        {
            return Read(s => s.Updates.Where(u => u.Package.PackageId == id.UpdateId && id.RevisionNumber <= 1).Select(u => new Update(this, u)).FirstOrDefault())
                ?? throw new WsusObjectNotFoundException(string.Format("Update {0} not found on {1}", id, Name));
        }

        public void DeleteUpdate(Guid id)
        {
            Change(s =>
            {
                if (s.Updates.RemoveAll(u => u.Package.PackageId == id) == 0)
                {
                    throw new WsusObjectNotFoundException(string.Format("Update {0} not found on {1}", id, Name));
                }
            });
        }

        public IPublisher GetPublisher(string sdpFile, bool signCertWithoutTimeStamp) => new Publisher(this, sdpFile);

        internal void Add(UpdateRecord update)
        {
            Change(s =>
            {
                if (s.Updates.Any(u => u.Package.PackageId == update.Package.PackageId))
                {
                    throw new InvalidOperationException(string.Format("Update {0} is already published on {1}", update.Package.PackageId, Name));
                }
                s.Updates.Add(update);
            });
        }

        public IComputerTargetGroup CreateComputerTargetGroup(string name) => CreateComputerTargetGroup(name, GetComputerTargetGroup(AllComputersId));

        public IComputerTargetGroup CreateComputerTargetGroup(string name, IComputerTargetGroup parentGroup)
        {
            var group = new GroupRecord { Id = Guid.NewGuid(), Name = name, ParentId = parentGroup.Id };
            Change(s => s.Groups.Add(group));
            return new ComputerTargetGroup(this, group);
        }

        public ComputerTarget AddComputerTarget(string fullDomainName, string ipAddress, params IComputerTargetGroup[] groups)
        {
            var computer = new ComputerRecord { Id = Guid.NewGuid().ToString(), FullDomainName = fullDomainName, IPAddress = IPAddress.Parse(ipAddress).ToString() };
            computer.GroupIds.Add(AllComputersId);
            computer.GroupIds.AddRange(groups.Length > 0 ? groups.Select(g => g.Id) : new[] { UnassignedComputersId });
            Change(s => s.Computers.Add(computer));
            return new ComputerTarget(this, computer);
        }

        /// <summary> Runs read on the latest saved state </summary>
        internal T Read<T>(Func<ServerState, T> read)
        {
            lock (_sync)
            {
                Load();
                return read(_state);
            }
        }

        /// <summary> Runs change on the latest saved state and saves it before returning </summary>
        internal void Change(Action<ServerState> change)
        {
            lock (_sync)
            {
                Load();
                try
                {
                    change(_state);
                    Save();
                }
                catch
                {
                    _saved = null; // a failed change is dropped: the next call reads the file again
                    throw;
                }
            }
        }

        private void Load()
        {
            if (!File.Exists(_file))
            {
                _state = new ServerState { ServerId = Guid.NewGuid() };
                _state.Groups.Add(new GroupRecord { Id = AllComputersId, Name = "All Computers" });
                _state.Groups.Add(new GroupRecord { Id = UnassignedComputersId, Name = "Unassigned Computers", ParentId = AllComputersId });
                Save();
                return;
            }
            var text = File.ReadAllText(_file);
            if (text != _saved)
            {
                using (var reader = new StringReader(text))
                {
                    _state = (ServerState)Serializer.Deserialize(reader);
                }
                _saved = text;
            }
        }

        private void Save()
        {
            var text = new StringWriter();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
            {
                Serializer.Serialize(writer, _state);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            var temp = _file + "." + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, text.ToString());
            if (File.Exists(_file))
            {
                File.Replace(temp, _file, null);
            }
            else
            {
                File.Move(temp, _file);
            }
            _saved = text.ToString();
        }

        private class Configuration : IUpdateServerConfiguration
        {
            private readonly UpdateServer _server;

            public Configuration(UpdateServer server)
            {
                _server = server;
            }

            public Guid ServerId => _server.Read(s => s.ServerId);
            public int LocalPublishingMaxCabSize { get; set; } = 384;
        }
    }

    public class ComputerTargetGroup : IComputerTargetGroup
    {
        private readonly UpdateServer _server;
        private readonly Guid _parentId;

        internal ComputerTargetGroup(UpdateServer server, GroupRecord record)
        {
            _server = server;
            Id = record.Id;
            Name = record.Name;
            _parentId = record.ParentId;
        }

        public Guid Id { get; }
        public string Name { get; }

        public ComputerTargetCollection GetComputerTargets()
        {
            return new ComputerTargetCollection(_server.Read(s => Members(s, Id).Select(c => new ComputerTarget(_server, c)).ToList()));
        }

        internal static IEnumerable<ComputerRecord> Members(ServerState state, Guid groupId) => state.Computers.Where(c => c.GroupIds.Contains(groupId));

        public IComputerTargetGroup GetParentTargetGroup()
        {
            return _parentId != Guid.Empty ? _server.GetComputerTargetGroup(_parentId) : throw new InvalidOperationException(Name + " has no parent group");
        }
    }

    public class ComputerTarget : IComputerTarget
    {
        private readonly UpdateServer _server;

        internal ComputerTarget(UpdateServer server, ComputerRecord record)
        {
            _server = server;
            Id = record.Id;
            FullDomainName = record.FullDomainName;
            IPAddress = IPAddress.Parse(record.IPAddress);
            ComputerTargetGroupIds = record.GroupIds.ToList();
        }

        public string Id { get; }
        public string FullDomainName { get; }
        public IPAddress IPAddress { get; }
        public DateTime LastReportedInventoryTime { get; }
        public DateTime LastReportedStatusTime { get; }
        public SynchronizationResult LastSyncResult { get; }
        public DateTime LastSyncTime { get; }
        public List<Guid> ComputerTargetGroupIds { get; }

        public void SetUpdateInstallationState(Guid updateId, UpdateInstallationState state)
        {
            _server.Change(s =>
            {
                var states = s.Computers.Single(c => c.Id == Id).States;
                states.RemoveAll(r => r.UpdateId == updateId);
                states.Add(new InstallationRecord { UpdateId = updateId, State = state });
            });
        }

        internal static UpdateInstallationState StateOf(ComputerRecord computer, Guid updateId)
        {
            return computer.States.Where(r => r.UpdateId == updateId).Select(r => r.State).DefaultIfEmpty(UpdateInstallationState.Unknown).First();
        }

        public UpdateInstallationInfoCollection GetUpdateInstallationInfoPerUpdate() => GetUpdateInstallationInfoPerUpdate(new UpdateScope());

        public UpdateInstallationInfoCollection GetUpdateInstallationInfoPerUpdate(UpdateScope updateScope)
        {
            return new UpdateInstallationInfoCollection(_server.Read(s =>
            {
                var computer = s.Computers.Single(c => c.Id == Id);
                return UpdateServer.UpdatesIn(s, updateScope).Select(u => new InstallationInfo(u.Package.PackageId, StateOf(computer, u.Package.PackageId))).ToList();
            }));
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

        internal Update(UpdateServer server, UpdateRecord record)
        {
            _server = server;
            Package = record.Package;
            ContentFiles = record.ContentFiles.ToList();
            PublishedSigned = record.PublishedSigned;
            Id = new UpdateRevisionId(record.Package.PackageId, 1);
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
            return new UpdateSummaryCollection(_server.Read(s => s.Groups.Select(g => new Summary(g.Id,
                ComputerTargetGroup.Members(s, g.Id).Select(c => ComputerTarget.StateOf(c, Id.UpdateId)).ToList())).ToList()));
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
            var approval = new ApprovalRecord { GroupId = computerTargetGroup.Id, Action = action, Deadline = deadline, CreationDate = DateTime.UtcNow };
            _server.Change(s =>
            {
                var approvals = Record(s).Approvals;
                approvals.RemoveAll(a => a.GroupId == approval.GroupId);
                approvals.Add(approval);
            });
            return new Approval(this, approval);
        }

        public void ExportPackageMetadata(string file) => Package.Save(file);

        /// <summary> This update in the server's state; gone once deleted. </summary>
        private UpdateRecord Record(ServerState state)
        {
            return state.Updates.FirstOrDefault(u => u.Package.PackageId == Id.UpdateId)
                ?? throw new WsusObjectNotFoundException(string.Format("Update {0} not found on {1}", Id, _server.Name));
        }

        private List<Approval> Approvals()
        {
            return _server.Read(s => Record(s).Approvals.Select(a => new Approval(this, a)).ToList());
        }

        private class Approval : IUpdateApproval
        {
            private readonly Update _update;

            public Approval(Update update, ApprovalRecord record)
            {
                _update = update;
                Action = record.Action;
                ComputerTargetGroupId = record.GroupId;
                Deadline = record.Deadline;
                CreationDate = record.CreationDate;
            }

            public DateTime CreationDate { get; }
            public DateTime Deadline { get; }
            public UpdateApprovalAction Action { get; }
            public Guid ComputerTargetGroupId { get; }

            public void Delete()
            {
                _update._server.Change(s => _update.Record(s).Approvals.RemoveAll(a => a.GroupId == ComputerTargetGroupId && a.CreationDate == CreationDate));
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
