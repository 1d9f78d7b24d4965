/*
 * Repackages the task as JSON for the Intune publish client and runs the blocking publish on a
 * thread-pool thread. It maps the reply to a task result: an unsuccessful reply becomes a
 * WorkExecutionException, and a successful one becomes a completed update carrying the new
 * application id.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welrotec.IntuneWinPublish.Authentication;
using Welrotec.IntuneWinPublish.PublishClient;
using Welrotec.SVM.Patch.Daemon.Serialization;

namespace Welrotec.SVM.Patch.Daemon.Intune
{
    /// <summary> Publishes a cached package to Intune through the Intune library </summary>
    internal class IntuneApi
    {
        public Task<WorkResult> PublishIntunePackageAsync(IServiceProvider services, TaskResponse task, PublishPackageTaskData data, IntuneDeploymentData intuneConfig, IFileCacheEntry fileEntry)
        {
            // Rebuilds the task with its data serialized from PublishPackageTaskData, so the
            // client receives that type's JSON shape.
            var taskJson = JsonConvert.SerializeObject(new TaskResponse { TaskId = task.TaskId, TaskType = task.TaskType, Data = JObject.FromObject(data) });
            return Task.Run(() =>
            {
                // Runs inside Task.Run, so the WorkExecutionException below faults the returned
                // task instead of being thrown to the caller directly.
                var response = new IntunePublishClient(intuneConfig).PublishPackage(taskJson, fileEntry.LocalPath, Path.GetExtension(fileEntry.OriginalName));
                if (!response.Success)
                    throw new WorkExecutionException(response.ErrorMessage);
                return WorkResult.FromData(new PublishPackageTaskUpdate { PackageId = response.ApplicationId }, DaemonTaskStatus.Complete);
            });
        }
    }
}
