/*
 * Deploys the agent to each WSUS server named in the task's group list. For every server it
 * removes older agent packages of the same major version, publishes a fresh agent package through
 * PublishPackageWorkItem.PublishPackageAsync, and approves it for that server's groups through
 * ApprovePackageWorkItem.UpdatePackageAsync. A failure on one server is collected and the loop
 * goes on to the next server. The task fails only if at least one failure was collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Welrotec.SVM.Patch.Daemon.Serialization;
using Microsoft.UpdateServices.Administration;

namespace Welrotec.SVM.Patch.Daemon
{
    internal class DeployAgentWorkItem : DaemonWorkItem
    {
        #region CSIDL

        private class Csidl
        {
            public const int ProgramFiles = 36;
        }

        #endregion

        private readonly DeployAgentTaskData _data;

        public DeployAgentWorkItem(TaskResponse task)
            : base(task)
        {
            GetData(out _data);
            // With no version on the task, the daemon's own version is logged and used, so later
            // steps can rely on AgentVersion being non-null.
            if (_data.AgentVersion == null)
            {
                DaemonLogger.Log.DeployAgentUsingDaemonVersion(DaemonConsts.Version);
                _data.AgentVersion = new Version(DaemonConsts.Version);
            }
        }

        public override async Task<WorkResult> ExecuteAsync(IServiceProvider services)
        {
            var agentPackageGuid = Guid.NewGuid();

            var failures = new List<object>();

            var wsus = services.GetService<IWsusApi>();

            // Only the major part is kept. For example, agent 5.2.1 gives a minimum installed
            // version of 5.0.0.0.
            var minVersion = new Version(_data.AgentVersion.Major, 0, 0, 0);

            // Groups are bucketed by server, so each server gets one publish and one approval
            // covering all of its groups.
            var serverGroups = _data.Groups.ToLookup(g => g.ServerId);

            foreach (var item in serverGroups)
            {
                const string matchProduct = "\ncsi_product_id:" + DaemonConsts.AgentProductId + "\n";
                // The trailing dot limits matches to the same major version. Version 5.x gives
                // "\ncsi_version:5.", which matches descriptions for 5.0 or 5.3 but not 50.1. An
                // update is deleted only if its description contains both this text and the
                // product marker.
                var matchVersion = string.Format("\ncsi_version:{0}.", _data.AgentVersion.Major);

                foreach (var u in wsus.GetUpdates(UpdateSources.Other).Where(u =>
                    u.Description.Contains(matchProduct) && u.Description.Contains(matchVersion)).ToList())
                {
                    try
                    {
                        wsus.DeletePackage(u.Id, true);
                    }
                    catch (WsusObjectNotFoundException)
                    {
                        // Ignore - AWUC must have removed it
                    }
                }

                // One package GUID, created before the loop, is reused for every server, and the
                // package always targets the agent executable path under Csidl.ProgramFiles.
                var publishData = new PublishPackageTaskData
                {
                    ProductId = DaemonConsts.AgentProductId,
                    PackageGuid = agentPackageGuid,
                    VendorName = DaemonConsts.AgentVendor,
                    PackageName = DaemonConsts.AgentPackageName,
                    ProductName = DaemonConsts.AgentProductName,
                    IsAlwaysInstallable = true,
                    PackagePaths = new List<SpsPackagePath>
                    {
                        new SpsPackagePath(@"Welrotec\SvmScan.exe", new[] { Csidl.ProgramFiles })
                    },
                    PackageSystem = SpsPackageArchitecture.both32and64,
                    PackageUri = _data.AgentUri,
                    PackageLocalPath = _data.AgentLocalPath,
                    PackageFilename = _data.Filename,
                    ServerId = item.Key,
                    SpsPackageType = SpsPackageType.AgentDeployment,
                    MinInstalledVersionString = minVersion.ToString(),
                    MinInstalledVersion = minVersion,
                    PatchedVersionString = _data.AgentVersion.ToString()
                };

                WorkResult publishResult;
                try
                {
                    // This calls the WSUS publishing path directly. Thrown WorkExceptions are
                    // turned into failed results so the remaining servers are still processed.
                    publishResult = await PublishPackageWorkItem.PublishPackageAsync(services, _task, publishData);
                }
                catch (WorkException e)
                {
                    publishResult = WorkResult.FromException(e, DaemonTaskStatus.Failed);
                }

                if (publishResult.Status != DaemonTaskStatus.Complete)
                {
                    DaemonLogger.Log.DeployAgentPublishFailed(item.Key);
                    failures.Add(publishResult.Data);
                }
                else
                {
                    // Revision 0 is requested. The target groups are this server's GroupIds, taken
                    // from the lookup bucket.
                    var approveData = new PackageApprovalTaskData
                    {
                        PackageId = agentPackageGuid,
                        PackageRevision = 0,
                        ServerId = item.Key,
                        TargetGroups = item.Select(g => g.GroupId)
                    };

                    try
                    {
                        publishResult = await ApprovePackageWorkItem.UpdatePackageAsync(services, approveData);
                    }
                    catch (WorkException e)
                    {
                        publishResult = WorkResult.FromException(e, DaemonTaskStatus.Failed);
                    }

                    if (publishResult.Status != DaemonTaskStatus.Complete)
                    {
                        DaemonLogger.Log.DeployAgentApproveFailed(item.Key, string.Join(", ", approveData.TargetGroups));
                        failures.Add(publishResult.Data);
                    }
                }
            }

            // Each failure entry is the Data of the failed publish or approve result, so the
            // caller gets one entry per failed step.
            return failures.Count == 0
                ? WorkResult.Complete
                : WorkResult.FromData(failures, DaemonTaskStatus.Failed);
        }
    }
}
