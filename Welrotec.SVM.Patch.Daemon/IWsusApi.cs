/*
 * Declares operations on one managed WSUS server. These read target groups, computers, updates and
 * per-computer install states, and publish, approve, export and delete packages. Publishing takes
 * the package file together with the SDP file that CreateSdpFile builds from the same file and
 * task data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Welrotec.SVM.Patch.Daemon.Serialization;

namespace Welrotec.SVM.Patch.Daemon
{
	/// <summary> An individual server that is being managed by the daemon </summary>
	public interface IWsusApi
	{
		Guid ServerId { get; }
		string ServerName { get; }
		ServerType ServerType { get; }
		Version ServerVersion { get; }

		IEnumerable<TargetGroup> GetTargetGroupsList();
		IEnumerable<TargetGroup> GetTargetGroupsTree();
		int GetTargetComputerCount();
		IEnumerable<TargetComputer> GetTargetComputers();
		IEnumerable<UpdateData> GetOtherUpdates();
		/// <summary>
		/// The UpdateSources argument selects which update sources are listed.
		/// </summary>
		IEnumerable<UpdateData> GetUpdates(Microsoft.UpdateServices.Administration.UpdateSources wsusUpdateOptions);
		IEnumerable<ComputerUpdateState> GetUpdateInstallationStatesByComputer();
		IEnumerable<ComputerUpdateState> GetUpdateInstallationStatesByComputer(Microsoft.UpdateServices.Administration.UpdateSources wsusUpdateOptions);
		IEnumerable<PackageStats> GetPackageStatus(Guid packageId, int revisionNumber);
		IFileCacheEntry CreateSdpFile(IFileCacheEntry file, TaskResponse task, PublishPackageTaskData config);
		Task<IPackageInfo> PublishPackageAsync(IFileCacheEntry packageFile, IFileCacheEntry sdpFile, PublishPackageTaskData config);
		/// <summary>
		/// The outcome comes back through the two out parameters, approvedGroups and missingGroups.
		/// deadline defaults to default(DateTime).
		/// </summary>
		void SetPackageApproval(Guid updateId, int revisionNumber, IEnumerable<string> targetGroups, out IDictionary<string, string> approvedGroups, out List<string> missingGroups, DateTime deadline = default(DateTime));
		/// <summary>
		/// deletePkgFolder defaults to true.
		/// </summary>
		void DeletePackage(Guid updateId, bool deletePkgFolder = true);
		string ExportPackageMetadata(Guid updateId, int revisionNumber, string fileOrDirectory);
	}
}
