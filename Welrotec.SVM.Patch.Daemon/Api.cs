/*
 * Declares the daemon's client contract for the SVM service: authenticate, fetch tasks, report
 * each task's status, optionally with a data payload, and report signed packages.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Welrotec.SVM.Patch.Daemon.Serialization;
using Newtonsoft.Json.Linq;

namespace Welrotec.SVM.Patch.Daemon
{
	public enum DataCompression
	{
		None = 0,
		GZip = 1
	}

	public interface ISvmApi
	{
		bool IsAuthenticated { get; }

		Task<AuthResponse> AuthenticateAsync();
		Task<TasksResponse> GetTasksAsync();
		Task UpdateTaskAsync(TaskResponse task, DaemonTaskStatus status, string reason = null);
		/// <summary>
		/// Compression defaults to GZip unless the caller passes DataCompression.None.
		/// </summary>
		Task UpdateTaskAsync<T>(TaskResponse task, DaemonTaskStatus status, T data, DataCompression compress = DataCompression.GZip, string reason = null);
		Task PackageSignedAsync(ISignedFile info);
	}
}
