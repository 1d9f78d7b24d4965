/*
 * Stands in for the server API when there is no network. Tasks come from a local JSON file that is
 * read on each GetTasksAsync call. Task updates are only written to the trace log. The
 * authentication and package-signing calls throw OfflineException.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Welrotec.SVM.Patch.Daemon.Serialization;
using Newtonsoft.Json;

namespace Welrotec.SVM.Patch.Daemon
{
    internal class OfflineSvmApi : ISvmApi
    {
        /// <summary>
        /// Null when no file was given; GetTasksAsync then throws InvalidOperationException.
        /// </summary>
        private readonly string TasksJsonFile;

        public OfflineSvmApi(string tasksJsonFile = null)
        {
            TasksJsonFile = tasksJsonFile;
        }

        public async Task<TasksResponse> GetTasksAsync()
        {
            await Task.Yield();

            if (TasksJsonFile == null)
                throw new InvalidOperationException();

            // The file is read as UTF-8 on every call, so edits made between polls are picked up.
            var response = JsonConvert.DeserializeObject<TasksResponse>(File.ReadAllText(TasksJsonFile, Encoding.UTF8));
            DaemonLogger.Log.TaskFetched(response.Tasks.Count);

            return response;
        }

        /// <summary>
        /// Always true, even though AuthenticateAsync throws.
        /// </summary>
        public bool IsAuthenticated =>
            true;

        public async Task UpdateTaskAsync(TaskResponse task, DaemonTaskStatus status, string reason = null)
        {
            await Task.Yield();
            DaemonLogger.Log.Trace($"OFFLINE Update {task.TaskId} to {status} [Reason: {reason}]");
        }

        public async Task UpdateTaskAsync<T>(TaskResponse task, DaemonTaskStatus status, T data,
            DataCompression compress = DataCompression.GZip, string reason = null)
        {
            await Task.Yield();
            DaemonLogger.Log.Trace(
                $"OFFLINE Update {task.TaskId} to {status} [Reason: {reason}, Data: {JsonConvert.SerializeObject(data)}, Compression: {compress}]"
            );
        }

        /// <summary>
        /// The method is not async, so it throws at the call rather than returning a faulted task.
        /// </summary>
        public Task<AuthResponse> AuthenticateAsync()
        {
            throw new OfflineException();
        }

        public Task PackageSignedAsync(ISignedFile info)
        {
            throw new OfflineException();
        }
    }
}
