/*
 * Declares Workspace ONE operations: build app data from a cached file, find an app by bundle id
 * and version, then update, delete or publish it.
 */
using System.Threading.Tasks;
using Welrotec.SVM.Patch.Daemon.Serialization;
using WorkSpaceOne.Models.WorkSpaceOne;

namespace Welrotec.SVM.Patch.Daemon
{
	public interface IWs1Api
	{
		WorkSpaceOneAppData BuildApplicationData(IFileCacheEntry file, PublishPackageTaskData taskData);
		Task<string> FindApplicationAsync(string bundleId, string appVersion);
		Task<WorkResult> UpdateApplicationAsync(string appId, WorkSpaceOneAppData appData);
		Task DeleteApplicationAsync(string appId);
		Task<WorkResult> PublishPackageAsync(IFileCacheEntry file, WorkSpaceOneAppData appData);
	}
}
