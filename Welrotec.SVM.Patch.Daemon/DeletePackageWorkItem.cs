/*
 * Deletes one WSUS package named by the task's data. A package that no longer exists is reported
 * as a completed task with an explanatory message, not as a failure.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UpdateServices.Administration;
using Welrotec.SVM.Patch.Daemon.Serialization;

namespace Welrotec.SVM.Patch.Daemon
{
    internal class DeletePackageWorkItem : DaemonWorkItem
    {
        private readonly DeletePackageTaskData _data;

        public DeletePackageWorkItem(TaskResponse task)
            : base(task)
        {
            GetData(out _data);
        }

        public override Task<WorkResult> ExecuteAsync(IServiceProvider services)
        {
            var wsus = services.GetService<IWsusApi>();
            try
            {
                wsus.DeletePackage(_data.PackageId, true);
            }
            catch (WsusObjectNotFoundException)
            {
                // A missing package still counts as done, because the desired end state (no such
                // package) already holds.
                return WorkResult.FromDataAsync(
                    new {message = string.Format("Package {0} not found", _data.PackageId)}, DaemonTaskStatus.Complete);
            }

            return WorkResult.CompleteTask;
        }
    }
}
