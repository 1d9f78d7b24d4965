/*
 * Turns each task of a tasks reply into a work item by its type, runs it, and reports its status
 * and data back through ISvmApi, in the order the tasks arrived. Create sits inside a
 * JsonException catch, so work items that read their data while being constructed are reported as
 * garbled. A failure of any kind except cancellation becomes a failed result instead of ending the
 * loop, unless the configuration's StopTasksOnFailure is set. The shared helpers fetch files into
 * the file cache with an optional SHA1 check, and build an SPS executable from a stub plus a
 * cabinet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Deployment.Compression;
using Microsoft.Deployment.Compression.Cab;
using Newtonsoft.Json;
using Welrotec.SVM.Patch.Daemon.Serialization;

namespace Welrotec.SVM.Patch.Daemon
{
    /// <summary> One task from the SVM server; ExecuteTasks runs them all and posts each result back </summary>
    internal abstract class DaemonWorkItem
    {
        /// <summary>
        /// The task as received; subclasses read its id and data through it.
        /// </summary>
        protected readonly TaskResponse _task;

        protected DaemonWorkItem(TaskResponse task)
        {
            _task = task;
        }

        /// <summary> The task's data as T; throws JsonException when it does not fit </summary>
        protected void GetData<T>(out T data)
        {
            // Missing data gives default(T). For a reference type that is null and triggers the
            // throw below; for a non-nullable value type default is not null, so nothing is
            // thrown.
            data = _task.Data == null ? default(T) : _task.Data.ToObject<T>();
            if (data == null)
                throw new JsonSerializationException("Task " + _task.TaskId + " has no data");
        }

        public abstract Task<WorkResult> ExecuteAsync(IServiceProvider services);

        /// <summary>
        /// Task types not listed give null, which ExecuteTasks reports as unknown.
        /// </summary>
        static DaemonWorkItem Create(TaskResponse task)
        {
            switch (task.TaskType)
            {
                case TaskType.PublishPackage: return new PublishPackageWorkItem(task);
                case TaskType.ApprovePackage: return new ApprovePackageWorkItem(task);
                case TaskType.DeletePackage: return new DeletePackageWorkItem(task);
                case TaskType.DeployAgent: return new DeployAgentWorkItem(task);
                case TaskType.GetGroups: return new GetGroupsWorkItem(task);
                case TaskType.GetInfoPackage: return new GetInfoPackageWorkItem(task);
                case TaskType.GetInfoAllPackages: return new GetInfoAllPackagesWorkItem(task);
                case TaskType.SignPackage: return new SignPackageWorkItem(task);
                default: return null;
            }
        }

        public static async Task ExecuteTasks(TasksResponse tasks, IServiceProvider services)
        {
            var svm = services.GetService<ISvmApi>();
            var config = services.GetService<IDaemonConfig>();
            // Cancellation is checked only between tasks. An OperationCanceledException from a
            // running task is excluded from the catches below, so it leaves the loop without a
            // report.
            var cancel = services.GetService<CancellationToken>();
            foreach (var task in tasks.Tasks)
            {
                cancel.ThrowIfCancellationRequested();
                DaemonWorkItem item;
                try
                {
                    item = Create(task);
                }
                catch (JsonException ex)
                {
                    DaemonLogger.Log.TaskGarbled(task.TaskId, ex);
                    // The status is fixed to Failed here; only the data comes from the exception.
                    await svm.UpdateTaskAsync(task, DaemonTaskStatus.Failed, WorkResult.FromException(ex).Data);
                    if (config.StopTasksOnFailure) break;
                    continue;
                }
                if (item == null)
                {
                    DaemonLogger.Log.TaskUnknown(task.TaskId, task.TaskType.ToString());
                    await svm.UpdateTaskAsync(task, DaemonTaskStatus.Failed, "Unknown task type");
                    if (config.StopTasksOnFailure) break;
                    continue;
                }

                DaemonLogger.Log.TaskExecuting(task.TaskId, task.TaskType);
                WorkResult result;
                try
                {
                    // WorkException and its subclasses are expected failures, logged as
                    // TaskFailed. Any other exception except cancellation is logged as
                    // TaskFaulted. In both cases the reported status is whatever
                    // WorkResult.FromException gives.
                    result = await item.ExecuteAsync(services);
                }
                catch (WorkException ex)
                {
                    DaemonLogger.Log.TaskFailed(task.TaskId, ex);
                    result = WorkResult.FromException(ex);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    DaemonLogger.Log.TaskFaulted(task.TaskId, ex);
                    result = WorkResult.FromException(ex);
                }
                // Every executed task is reported, success or not, before deciding whether to
                // stop.
                await svm.UpdateTaskAsync(task, result.Status, result.Data);
                DaemonLogger.Log.TaskComplete(task.TaskId, result.Status);
                // For example, with StopTasksOnFailure off and tasks A and B, A failing still lets
                // B run; with it on, the loop ends after A's report.
                if (result.Status != DaemonTaskStatus.Complete && config.StopTasksOnFailure)
                    break;
            }
        }

        /// <summary> Downloads into the cache; a sha1 given must match, or the file is dropped and the task fails </summary>
        protected static async Task<IFileCacheEntry> DownloadFileAsync(IServiceProvider services, Uri uri, string taskId, Guid category, string filename, string sha1Hash)
        {
            var cache = services.GetService<IFileCache>();
            var entry = await cache.GetFileAsync(new FileCacheOptions(uri, taskId, category, filename));
            // A null entry means the download did not happen. Throwing WorkExecutionException
            // makes the task a logged failure, not a fault.
            if (entry == null)
                throw new WorkExecutionException($"Could not download {uri}");
            // A blank expected hash skips the check, and case is ignored, so "AB12" matches
            // "ab12". On a mismatch the entry is removed from the cache before throwing.
            if (!string.IsNullOrWhiteSpace(sha1Hash) && !string.Equals(entry.Sha1Hash, sha1Hash, StringComparison.OrdinalIgnoreCase))
            {
                cache.Remove(entry);
                throw new WorkExecutionException($"SHA1 of {uri} is {entry.Sha1Hash}, expected {sha1Hash}");
            }
            return entry;
        }

        /// <summary>
        /// Builds sps.exe in the package's cache folder: the SPS stub beside the daemon with a cabinet appended
        /// that holds the script (script.vbs/.js/.ps1) and the package files.
        /// </summary>
        protected static IFileCacheEntry BuildSpsFile(IServiceProvider services, TaskResponse task, Guid packageGuid, SpsScript? script, IFileCacheEntry primary, IList<IFileCacheEntry> additional)
        {
            var cache = services.GetService<IFileCache>();
            // script.Value throws InvalidOperationException when script is null, so a script is
            // required. The file is named script.<type> and replaces any earlier one for this task
            // and package.
            var scriptFile = cache.AllocateFile(new FileCacheOptions(task.TaskId, packageGuid, "script." + script.Value.Type, CacheConflict.Replace),
                e => File.WriteAllText(e.LocalPath, script.Value.Script));
            // Order is script, primary, then additional. Nulls are dropped, so both a null primary
            // and a null additional list are accepted.
            var files = new[] { scriptFile, primary }.Concat(additional ?? new List<IFileCacheEntry>()).Where(f => f != null).ToList();
            // A random name in the temp folder keeps concurrent builds apart. The finally below
            // deletes the cabinet even when packing or copying throws.
            var cabPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cab");
            try
            {
                // Packs from the script's cache folder by local file name and stores each file
                // under its original name, so every file must sit in that same folder.
                new CabInfo(cabPath).PackFiles(Path.GetDirectoryName(scriptFile.LocalPath),
                    files.Select(f => Path.GetFileName(f.LocalPath)).ToList(),
                    files.Select(f => f.OriginalName).ToList(), CompressionLevel.Max, null);
                return cache.AllocateFile(new FileCacheOptions(task.TaskId, packageGuid, "sps.exe", CacheConflict.Replace), e =>
                {
                    DaemonLogger.Log.SpsBuilding(e.LocalPath);
                    using (var output = File.Create(e.LocalPath))
                    {
                        // The result is the stub's bytes followed directly by the cabinet's bytes.
                        using (var stub = File.OpenRead(Path.Combine(DaemonConsts.SvmAppDir, "sps.exe")))
                            stub.CopyTo(output);
                        using (var cab = File.OpenRead(cabPath))
                            cab.CopyTo(output);
                    }
                });
            }
            finally
            {
                File.Delete(cabPath);
            }
        }
    }
}
