/*
 * Defines the JSON payloads the daemon sends back: task status envelopes, per-server group
 * listings, package status per group and publish results. TaskUpdateRequest<T> wraps any of these
 * as data, alongside a status, an optional reason and the task type. ServerGroups and the package
 * status classes fill themselves from an IWsusApi server. Their per-package status queries run
 * lazily, only when the result is enumerated.
 */
using Microsoft.UpdateServices.Administration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Welrotec.SVM.Patch.Daemon.Serialization
{
    public class UpdateTaskUpdate
    {
        [JsonProperty("action", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Action;

        [JsonProperty("error", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Error;
    }

    public class GroupsTaskUpdate
    {
        [JsonProperty("servers")]
        public IEnumerable<ServerGroups> ServerGroups;
    }

    public class ServerGroups
    {
        [JsonProperty("id")]
        public Guid ServerId;

        [JsonProperty("type")]
        public ServerType ServerType;

        [JsonProperty("version")]
        [JsonConverter(typeof(VersionConverter))]
        public Version ServerVersion;

        [JsonProperty("name")]
        public string ServerName;

        [JsonProperty("client_count")]
        public int ClientCount;

        [JsonProperty("groups")]
        public IEnumerable<TargetGroup> Groups;

        /// <summary>
        /// Copies the server's identity and asks it for the client count, one call per
        /// construction. Groups is not set here and stays null until it is assigned.
        /// </summary>
        internal ServerGroups(IWsusApi server)
        {
            ServerId = server.ServerId;
            ServerType = server.ServerType;
            ServerVersion = server.ServerVersion;
            ServerName = server.ServerName;
            ClientCount = server.GetTargetComputerCount();
        }
    }

    [DebuggerDisplay("{PackageId},{PackageRevision}")]
    public class PackageStatusTaskUpdate
    {
        [JsonProperty("package_id")]
        public string PackageId;

        [JsonProperty("package_revision")]
        public int PackageRevision;

        [JsonProperty("server_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ServerId;

        [JsonProperty("groups")]
        public IEnumerable<PackageStats> PackageStats;

        /// <summary>
        /// A null serverId leaves server_id out of the JSON. FromServer builds its entries this
        /// way, because the enclosing object already carries the server ID.
        /// </summary>
        internal PackageStatusTaskUpdate(string serverId, string packageId, int packageRevision, IEnumerable<PackageStats> packageStats)
        {
            this.ServerId = serverId;
            this.PackageId = packageId;
            this.PackageRevision = packageRevision;
            this.PackageStats = packageStats;
        }
    }

    public class ServerPackageStatusTaskUpdate
    {
        [JsonProperty("server_id")]
        public Guid ServerId;

        [JsonProperty("packages")]
        public IEnumerable<PackageStatusTaskUpdate> Packages;

        /// <summary>
        /// GetOtherUpdates runs at once, but the Select is lazy. GetPackageStatus is called for
        /// each update only when Packages is enumerated, and again on every later enumeration.
        /// </summary>
        public static ServerPackageStatusTaskUpdate FromServer(IWsusApi server) =>
            new ServerPackageStatusTaskUpdate
            {
                ServerId = server.ServerId,
                Packages = server.GetOtherUpdates().Select(u =>
                    new PackageStatusTaskUpdate(null, u.Id.ToString(), u.Revision, server.GetPackageStatus(u.Id, u.Revision)))
            };
    }

    public class AllPackageStatusTaskUpdate
    {
        [JsonProperty("servers")]
        public IEnumerable<ServerPackageStatusTaskUpdate> Servers;

        /// <summary>
        /// Also lazy: no server is queried until Servers is enumerated, and each enumeration
        /// repeats every query. With no arguments, servers is an empty array and the list is empty.
        /// </summary>
        public static AllPackageStatusTaskUpdate FromServers(params IWsusApi[] servers) =>
            new AllPackageStatusTaskUpdate
            {
                Servers = servers.Select(s => ServerPackageStatusTaskUpdate.FromServer(s))
            };
    }

    /// <summary>
    /// All three fields are optional, so a reply carries only the ones that are set, for example an
    /// error without a package ID.
    /// </summary>
    public class PublishPackageTaskUpdate
    {
        [JsonProperty("package_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string PackageId;

        [JsonProperty("wsus_server", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string WsusServer;

        [JsonProperty("error", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Error;
    }

    public class PublishPackageTaskUpdateWs1
    {
        [JsonProperty("package_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string PackageId;

        [JsonProperty("w1_server", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Server;

        [JsonProperty("w1_location_group_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string LocationGroupId;

        [JsonProperty("w1_uuid", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Uuid;

        [JsonProperty("error", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Error;
    }

    /// <summary>
    /// Shared envelope for task replies. Status and TaskType are written as enum names, and Reason
    /// is left out when null.
    /// </summary>
    public abstract class TaskUpdateRequest
    {
        [JsonProperty("status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public DaemonTaskStatus Status;

        [JsonProperty("reason", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Reason;

        [JsonProperty("task_type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public TaskType TaskType;
    }

    public class TaskUpdateRequest<T> : TaskUpdateRequest
    {
        /// <summary>
        /// Include forces data to be written even when it is null or default, so the key is present
        /// in every reply.
        /// </summary>
        [JsonProperty("data", DefaultValueHandling = DefaultValueHandling.Include)]
        public T Data;
    }
}
