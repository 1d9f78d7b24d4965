/*
 * An immutable outcome of one daemon task: a status plus optional data for reporting. Complete and
 * CompleteTask are shared instances for the common success with no data. The async variants wrap
 * results in tasks that have already completed.
 */
using Welrotec.SVM.Patch.Daemon.Serialization;
using System;
using System.Threading.Tasks;
#nullable enable
namespace Welrotec.SVM.Patch.Daemon
{
    public struct WorkResult
    {
        public DaemonTaskStatus Status { get; }
        public object? Data { get; }

        WorkResult(DaemonTaskStatus status, object? data)
        {
            Status = status;
            Data = data;
        }
        public static readonly WorkResult Complete = new(DaemonTaskStatus.Complete, null);
        public static readonly Task<WorkResult> CompleteTask = Task.FromResult(Complete);

        public static WorkResult FromData(object? data, DaemonTaskStatus status = DaemonTaskStatus.Complete)
            => new(status, data);

        public static Task<WorkResult> FromDataAsync(object? data, DaemonTaskStatus status = DaemonTaskStatus.Complete)
            => Task.FromResult(FromData(data, status));

        /// <summary>
        /// Data keeps only the exception message and type name, so an InvalidOperationException
        /// gives Type "InvalidOperationException". The status defaults to Failed.
        /// </summary>
        public static WorkResult FromException(Exception ex, DaemonTaskStatus status = DaemonTaskStatus.Failed)
            => new(status, new { ex.Message, Type = ex.GetType().Name });
    }
}
