/*
 * Reads package id, revision and server id from the task data while it is constructed. It then
 * asks WSUS for that package's status per group and returns the list together with those ids.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UpdateServices.Administration;
using Welrotec.SVM.Patch.Daemon.Serialization;

namespace Welrotec.SVM.Patch.Daemon
{
    /// <summary> get_info_package: approval and install counts of one package per target group </summary>
    internal class GetInfoPackageWorkItem : DaemonWorkItem
    {
        private readonly PackageStatusTaskData _data;

        public GetInfoPackageWorkItem(TaskResponse task)
            : base(task)
        {
            GetData(out _data);
        }

        public override Task<WorkResult> ExecuteAsync(IServiceProvider services)
        {
            var wsus = services.GetService<IWsusApi>();
            try
            {
                // A malformed PackageId makes new Guid throw FormatException, which is not caught
                // here, so ExecuteTasks logs it as a fault.
                var stats = wsus.GetPackageStatus(new Guid(_data.PackageId), _data.PackageRevision).ToList();
                return WorkResult.FromDataAsync(new PackageStatusTaskUpdate(_data.ServerId, _data.PackageId, _data.PackageRevision, stats));
            }
            catch (WsusObjectNotFoundException e)
            {
                // A package WSUS cannot find becomes a WorkExecutionException, which is logged as
                // a task failure rather than a fault.
                throw new WorkExecutionException(e.Message, e);
            }
        }
    }
}
