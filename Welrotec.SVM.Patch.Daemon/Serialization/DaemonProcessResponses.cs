/*
 * Defines the JSON shapes the daemon emits for per-computer update states, computers, nested
 * target groups, per-group package counts, update details, group update summaries and package
 * paths. ComputerUpdateState.FromComputer reads one computer's per-update installation records and
 * groups their update IDs by installation state. TargetGroup.Trees turns a flat lookup of groups
 * keyed by parent ID into nested child lists. Many collection and optional text fields are marked
 * to be left out of the JSON when null, so an absent state or a group without children disappears
 * from the output instead of showing as null.
 */
using Microsoft.UpdateServices.Administration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Welrotec.SVM.Patch.Daemon.Serialization
{
    /// <summary>
    /// Holds the update IDs for one computer, one list per installation state. machine_id is always
    /// written. FromComputer leaves a state's list null when no update is in that state, and such
    /// lists are left out of the JSON.
    /// </summary>
    [DebuggerDisplay("ComputerUpdateState({ComputerId})")]
    public class ComputerUpdateState
    {
        [JsonProperty("machine_id")]
        public string ComputerId;

        [JsonProperty("unknown", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public IEnumerable<Guid> UnknownUpdates;

        [JsonProperty("not_applicable", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public IEnumerable<Guid> NotApplicableUpdates;

        [JsonProperty("not_installed", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public IEnumerable<Guid> NotInstalledUpdates;

        [JsonProperty("downloaded", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public IEnumerable<Guid> DownloadedUpdates;

        [JsonProperty("installed", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public IEnumerable<Guid> InstalledUpdates;

        [JsonProperty("failed", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public IEnumerable<Guid> FailedUpdates;

        [JsonProperty("pending_reboot", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public IEnumerable<Guid> InstalledPendingRebootUpdates;

        /// <summary>
        /// Builds the state lists in two passes: it first buckets each record's update ID into a
        /// list keyed by its state, then assigns each list to the matching field. For example,
        /// records (A, Installed), (B, Failed) and (C, Installed) give InstalledUpdates = [A, C]
        /// and FailedUpdates = [B], and the other five fields stay null. A state not named in the
        /// switch is dropped.
        /// </summary>
        public static ComputerUpdateState FromComputer(IComputerTarget computer, UpdateScope scope)
        {
            var updateState = new ComputerUpdateState();
            updateState.ComputerId = computer.Id;
            // A null scope selects the overload without a scope instead of passing null through.
            var installInfo = scope != null ? computer.GetUpdateInstallationInfoPerUpdate(scope) : computer.GetUpdateInstallationInfoPerUpdate();
            // Store updates by UpdateInstallationState
            Dictionary<UpdateInstallationState, List<Guid>> stateLookup = new Dictionary<UpdateInstallationState, List<Guid>>();
            foreach (IUpdateInstallationInfo info in installInfo)
            {
                List<Guid> updateIds;
                // The first record of a state creates its list, so each state has one list and its
                // IDs keep the order in which the records were enumerated.
                if (!stateLookup.TryGetValue(info.UpdateInstallationState, out updateIds))
                {
                    updateIds = new List<Guid>();
                    stateLookup.Add(info.UpdateInstallationState, updateIds);
                }
                updateIds.Add(info.UpdateId);
            }
            // Dictionary order does not matter here, because each state writes a different field.
            foreach (var kp in stateLookup)
            {
                switch (kp.Key)
                {
                    case UpdateInstallationState.Unknown:
                        updateState.UnknownUpdates = kp.Value;
                        break;
                    case UpdateInstallationState.NotApplicable:
                        updateState.NotApplicableUpdates = kp.Value;
                        break;
                    case UpdateInstallationState.NotInstalled:
                        updateState.NotInstalledUpdates = kp.Value;
                        break;
                    case UpdateInstallationState.Downloaded:
                        updateState.DownloadedUpdates = kp.Value;
                        break;
                    case UpdateInstallationState.Installed:
                        updateState.InstalledUpdates = kp.Value;
                        break;
                    case UpdateInstallationState.Failed:
                        updateState.FailedUpdates = kp.Value;
                        break;
                    case UpdateInstallationState.InstalledPendingReboot:
                        updateState.InstalledPendingRebootUpdates = kp.Value;
                        break;
                }
                if (kp.Key == UpdateInstallationState.Unknown)
                {
                    updateState.UnknownUpdates = kp.Value;
                }
            }
            return updateState;
        }
    }

    /// <summary>
    /// Describes one computer. The three times are written as Unix seconds through
    /// UnixTimestampConverter, where DateTime.MinValue stands for 0.
    /// </summary>
    [JsonObject]
    public class TargetComputer
    {
        [JsonProperty("full_name")]
        public string FullName;

        [JsonProperty("id")]
        public string Id;

        /// <summary>
        /// Has no JsonProperty, so the serializer uses the member name IPAddress as the key.
        /// </summary>
        public string IPAddress;

        [JsonProperty("last_inventory")]
        [JsonConverter(typeof(UnixTimestampConverter))]
        public DateTime LastReportedInventoryTime;

        [JsonProperty("last_status")]
        [JsonConverter(typeof(UnixTimestampConverter))]
        public DateTime LastReportedStatusTime;

        [JsonProperty("last_sync_result")]
        public SynchronizationResult LastSyncResult;

        [JsonProperty("last_sync")]
        [JsonConverter(typeof(UnixTimestampConverter))]
        public DateTime LastSyncTime;

        [JsonProperty("groups")]
        public IEnumerable<Guid> TargetGroupIds;
    }

    /// <summary>
    /// A target group that can hold its children. ParentGroup and ChildGroups are left out of the
    /// JSON when null.
    /// </summary>
    [DebuggerDisplay("Group {Name}")]
    public class TargetGroup
    {
        [JsonProperty("id")]
        public Guid Id;

        [JsonProperty("name")]
        public string Name;

        [JsonProperty("client_count")]
        public int ClientCount;

        [JsonProperty("parent_group", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Guid? ParentGroup;

        [JsonProperty("groups", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public IEnumerable<TargetGroup> ChildGroups;

        /// <summary>
        /// Builds the nested form from a lookup keyed by parent ID, starting at the groups whose
        /// parent is root; the default null root picks the top-level groups. Each result is a new
        /// TargetGroup whose ChildGroups come from recursing on its own ID, and ParentGroup is left
        /// unset, so the tree shows parenthood only by nesting. For a lookup {null: [A], A: [B]},
        /// the result is A with ChildGroups [B], and B's ChildGroups is null because B is not a
        /// key.
        /// </summary>
        internal static IEnumerable<TargetGroup> Trees(ILookup<Guid?, TargetGroup> lookup, Guid? root = null)
        {
            // Returning null instead of an empty sequence lets a leaf's ChildGroups be dropped
            // from the JSON.
            if (!lookup.Contains(root))
                return null;
            // Select is lazy, so nothing is built until the result is enumerated. Each enumeration
            // builds fresh copies and recurses one level for each nesting depth.
            return lookup[root].Select(g => new TargetGroup
            {
                Id = g.Id,
                Name = g.Name,
                ClientCount = g.ClientCount,
                ChildGroups = TargetGroup.Trees(lookup, g.Id)
            });
        }
    }

    /// <summary>
    /// Per-group counts for one package. The server fields and the group name are optional, while
    /// the approval flag and the four counts are always written, including false and 0.
    /// </summary>
    [DebuggerDisplay("Stats for group {TargetGroupId}")]
    public class PackageStats
    {
        [JsonProperty("server_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ServerId;

        [JsonProperty("server_name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ServerName;

        [JsonProperty("group_id")]
        public Guid TargetGroupId;

        [JsonProperty("group_name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TargetGroupName;

        [JsonProperty("is_approved")]
        public bool IsApproved;

        [JsonProperty("not_applicable")]
        public int NotApplicableCount;

        [JsonProperty("pending")]
        public int PendingCount;

        [JsonProperty("installed")]
        public int InstalledCount;

        [JsonProperty("failed")]
        public int FailedCount;
    }

    /// <summary>
    /// Details of one update. kbs, security_bulletins and state are left out when they hold their
    /// default value.
    /// </summary>
    [JsonObject]
    public class UpdateData : IPackageInfo
    {
        /// <summary>
        /// Id, Description and IsApproved have internal setters, so code outside this assembly can
        /// only read them.
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; internal set; }

        [JsonProperty("revision")]
        public int Revision;

        [JsonProperty("title")]
        public string Title;

        [JsonProperty("description")]
        public string Description { get; internal set; }

        [JsonProperty("is_declined")]
        public bool IsDeclined;

        [JsonProperty("is_latest_revision")]
        public bool IsLatestRevision;

        [JsonProperty("is_superseded")]
        public bool IsSuperseded;

        [JsonProperty("is_expired")]
        public bool IsExpired;

        [JsonProperty("kbs", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public System.Collections.Specialized.StringCollection KnowledgebaseArticles;

        [JsonProperty("msrc_severity")]
        public MsrcSeverity MsrcSeverity;

        [JsonProperty("security_bulletins", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public System.Collections.Specialized.StringCollection SecurityBulletins;

        [JsonProperty("state", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public UpdateState State;

        [JsonProperty("is_approved")]
        public bool IsApproved { get; internal set; }
    }

    /// <summary>
    /// Seven per-state counts for one target group. Every count is written, even when it is 0.
    /// </summary>
    [DebuggerDisplay("Update Summary for {TargetGroupId}")]
    public class UpdateSummary
    {
        [JsonProperty("target_group")]
        public Guid TargetGroupId;

        [JsonProperty("installed_count")]
        public int InstalledCount;

        [JsonProperty("failed_count")]
        public int FailedCount;

        [JsonProperty("downloaded_count")]
        public int DownloadedCount;

        [JsonProperty("pending_reboot_count")]
        public int PendingRebootCount;

        [JsonProperty("not_applicable_count")]
        public int NotApplicableCount;

        [JsonProperty("not_installed_count")]
        public int NotInstalledCount;

        [JsonProperty("unknown_count")]
        public int UnknownCount;
    }

    /// <summary>
    /// A value type, so an entry read from or stored into a List&lt;SpsPackagePath&gt; is a
    /// separate copy.
    /// </summary>
    [JsonObject]
    public struct SpsPackagePath
    {
        [JsonProperty("path_data")]
        public string PathData;

        [JsonProperty("csidls")]
        public IList<int> PathCsidls;

        [JsonProperty("regsz")]
        public RegistryValue Registry;

        /// <summary>
        /// Stores the csidls array itself as PathCsidls, so the list has a fixed size and Add or
        /// Remove on it throws NotSupportedException. Calling with no csidls gives an empty array,
        /// not null.
        /// </summary>
        internal SpsPackagePath(string pathData, params int[] csidls)
        {
            PathData = pathData;
            PathCsidls = csidls;
            // Registry gets a fresh RegistryValue because this constructor takes no registry data,
            // so no field of the struct is left unassigned.
            Registry = new RegistryValue();
        }
    }
}
