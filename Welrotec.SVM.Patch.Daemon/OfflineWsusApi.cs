/*
 * Implements IWsusApi without contacting any server. It answers only from a target-group list
 * given at construction. Each query or action that would need the server throws OfflineException.
 * The group list is kept as given, or empty for null, and a tree of it is built once by grouping
 * groups on their parent id. Creating an SDP file here only writes the publish task data as JSON
 * into a file cache entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UpdateServices.Administration;
using Newtonsoft.Json;

namespace Welrotec.SVM.Patch.Daemon
{
    using Welrotec.SVM.Patch.Daemon.Serialization;

    internal class OfflineWsusApi : IWsusApi
    {
        private readonly IEnumerable<TargetGroup> TargetGroups;
        /// <summary>
        /// Built once in the constructor from a lookup that is materialized there, so later
        /// enumerations of the source list do not change the tree.
        /// </summary>
        private readonly IEnumerable<TargetGroup> TargetGroupsTree;
        private readonly IServiceProvider _services;

        public OfflineWsusApi(IServiceProvider services, string serverName, IEnumerable<TargetGroup> targetGroups)
        {
            _services = services;
            ServerName = serverName;
            // A null list becomes an empty one, so the lookup below and both getters never work on
            // null. The tree is built by keying every group on ParentGroup.
            TargetGroups = targetGroups ?? Enumerable.Empty<TargetGroup>();
            TargetGroupsTree = TargetGroup.Trees(TargetGroups.ToLookup(g => g.ParentGroup)) ?? Enumerable.Empty<TargetGroup>();
        }

        public Guid ServerId { get; }

        public string ServerName { get; }

        public ServerType ServerType => ServerType.Wsus;

        public Version ServerVersion { get; }

        public int GetTargetComputerCount()
        {
            // No computer data is held, so the count is zero.
            return 0;
        }

        public IEnumerable<TargetGroup> GetTargetGroupsList()
        {
            return TargetGroups;
        }

        public IEnumerable<TargetGroup> GetTargetGroupsTree()
        {
            return TargetGroupsTree;
        }

        public IFileCacheEntry CreateSdpFile(IFileCacheEntry file, TaskResponse task, PublishPackageTaskData data)
        {
            // Serializes the whole publish data object to JSON in a cache entry named after the
            // package GUID, as "<guid>.sdp.json". An existing entry of that name is replaced. No
            // SDP is built from the package file.
            var options = new FileCacheOptions(task.TaskId, data.PackageGuid, data.PackageGuid.ToString() + ".sdp.json", CacheConflict.Replace, 3, 0.5, null);
            return UtilityExtensions.GetService<IFileCache>(_services).AllocateFile(options,
                entry => File.WriteAllText(entry.LocalPath, JsonConvert.SerializeObject(data)));
        }

        public IEnumerable<UpdateData> GetOtherUpdates()
        {
            // This and every member below need a live server, so each throws OfflineException
            // instead of returning partial data.
            throw new OfflineException();
        }

        public IEnumerable<PackageStats> GetPackageStatus(Guid packageId, int revisionNumber)
        {
            throw new OfflineException();
        }

        public IEnumerable<TargetComputer> GetTargetComputers()
        {
            throw new OfflineException();
        }

        public IEnumerable<ComputerUpdateState> GetUpdateInstallationStatesByComputer()
        {
            throw new OfflineException();
        }

        public IEnumerable<ComputerUpdateState> GetUpdateInstallationStatesByComputer(UpdateSources wsusUpdateOptions)
        {
            throw new OfflineException();
        }

        public IEnumerable<UpdateData> GetUpdates(UpdateSources wsusUpdateOptions)
        {
            throw new OfflineException();
        }

        public Task<IPackageInfo> PublishPackageAsync(IFileCacheEntry packageFile, IFileCacheEntry sdpFile, PublishPackageTaskData config)
        {
            throw new OfflineException();
        }

        public void SetPackageApproval(Guid updateId, int revisionNumber, IEnumerable<string> targetGroups, out IDictionary<string, string> approvedGroups, out List<string> missingGroups, DateTime deadline = default(DateTime))
        {
            throw new OfflineException();
        }

        public void DeletePackage(Guid updateId, bool deletePkgFolder)
        {
            throw new OfflineException();
        }

        public string ExportPackageMetadata(Guid updateId, int revisionNumber, string fileOrDirectory)
        {
            throw new OfflineException();
        }
    }
}
