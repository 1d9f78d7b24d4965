using System;
using System.Threading.Tasks;
using Welrotec.SVM.Patch.Daemon.Serialization;

namespace Welrotec.SVM.Patch.Daemon
{
    /// <summary> get_info_all_packages: the status of every package published on the WSUS server </summary>
    internal class GetInfoAllPackagesWorkItem : DaemonWorkItem
    {
        public GetInfoAllPackagesWorkItem(TaskResponse task)
            : base(task)
        {
        }

        public override Task<WorkResult> ExecuteAsync(IServiceProvider services)
        {
            // Nothing is caught here, so WSUS errors propagate as they are and are not wrapped in
            // a WorkException.
            return WorkResult.FromDataAsync(AllPackageStatusTaskUpdate.FromServers(services.GetService<IWsusApi>()));
        }
    }
}
