/*
 * Answers get_groups by asking the WSUS API for its target group tree and returning it as the
 * single server entry of the update. No task data is read.
 */
using System;
using System.Threading.Tasks;
using Welrotec.SVM.Patch.Daemon.Serialization;

namespace Welrotec.SVM.Patch.Daemon
{
    /// <summary> get_groups: the WSUS server with its target group tree </summary>
    internal class GetGroupsWorkItem : DaemonWorkItem
    {
        public GetGroupsWorkItem(TaskResponse task)
            : base(task)
        {
        }

        public override Task<WorkResult> ExecuteAsync(IServiceProvider services)
        {
            var wsus = services.GetService<IWsusApi>();
            var server = new ServerGroups(wsus) { Groups = wsus.GetTargetGroupsTree() };
            return WorkResult.FromDataAsync(new GroupsTaskUpdate { ServerGroups = new[] { server } });
        }
    }
}
