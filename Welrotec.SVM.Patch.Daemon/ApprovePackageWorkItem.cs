/*
 * Approves an already published WSUS package for a set of target groups and reports which groups
 * were approved and which were rejected. The work item reads its task data once in the constructor
 * and passes it to the static UpdatePackageAsync. DeployAgentWorkItem also calls
 * UpdatePackageAsync directly with data it builds itself.
 */
using Welrotec.SVM.Patch.Daemon.Serialization;
using Microsoft.UpdateServices.Administration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Welrotec.SVM.Patch.Daemon
{
    internal class ApprovePackageWorkItem : DaemonWorkItem
    {
        private readonly PackageApprovalTaskData _data;

        public ApprovePackageWorkItem(TaskResponse task) : base(task)
        {
            GetData(out _data);
        }

        public override Task<WorkResult> ExecuteAsync(IServiceProvider services)
        {
            return UpdatePackageAsync(services, _data);
        }

        public static Task<WorkResult> UpdatePackageAsync(IServiceProvider services, PackageApprovalTaskData data)
        {
            IDaemonConfig config= services.GetService<IDaemonConfig>();
            if(config.DistributionTo != DistributionSystem.WSUS )
            {
                throw new WorkExecutionException("Approve package task is not supported for " + new EnumString<DistributionSystem>(config.DistributionTo).ToString() + " distribution system");
            }
            IWsusApi wsus = services.GetService<IWsusApi>();
            IDictionary<string, string> wsusTargetGroups = null;
            List<string> invalidTargetGroups = null;
            try
            {
                // Groups given on the task take precedence, and the configured WSUS groups are
                // used only when the task's TargetGroups is null. A missing package becomes a
                // WorkExecutionException, which carries the original message.
                wsus.SetPackageApproval(data.PackageId, data.PackageRevision, data.TargetGroups ?? config.WsusTargetGroups, out wsusTargetGroups, out invalidTargetGroups);
            }
            catch (WsusObjectNotFoundException e)
            {
                throw new WorkExecutionException(e.Message, e);
            }
            // Each array is reported as null rather than empty. If nothing was approved,
            // approved_groups is null. If invalidTargetGroups is null or has zero entries, the
            // null-conditional comparison is false and invalid_groups is null.
            return WorkResult.FromDataAsync(new { approved_groups = wsusTargetGroups != null && wsusTargetGroups.Count > 0 ? wsusTargetGroups.Values.ToArray() : null, invalid_groups = invalidTargetGroups?.Count > 0 ? invalidTargetGroups.ToArray() : null }, DaemonTaskStatus.Complete);
        }
    }
}
