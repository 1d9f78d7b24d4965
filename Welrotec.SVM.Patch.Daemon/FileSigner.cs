using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Welrotec.SVM.Patch.Daemon.SPS;
using Microsoft.Deployment.Compression;
using Microsoft.Deployment.Compression.Cab;

namespace Welrotec.SVM.Patch.Daemon
{
	/// <summary> The important metadata about a file that is to be signed, prior to signing it </summary>
	public interface IPendingSignedFile
	{
		/// <summary> Uniquie identifier for the file </summary>
		string Id { get; }
		/// <summary> The task being performed currently, if any; when no task, outside of a task, packaging for example, or set to null for delaying until next task executes (if not before) </summary>
		string TaskId { get; }
		/// <summary> The location of the file on disk prior to signing; this location is deleted and invalidated </summary>
		string IntermediatePath { get; }
		/// <summary> Any extra usable files that are to be added to the file prior to signing; can be left empty if no files are needed. Requires a targetpath that is a valid relative path </summary>
		List<ArchiveContentInfo> Content { get; }
		/// <summary> The final directory the file is scheduled for; may not be the final path, chars may be stripped from Id as it is used as a filename </summary>
		string FinalDir { get; }
	}

	/// <summary> A file that is signed and ready to use, along with the unique identifier and task it's associated with </summary>
	public interface ISignedFile
	{
		/// <summary>
		/// Where the signed file sits on disk; the pending file's IntermediatePath is deleted and
		/// invalidated by signing.
		/// </summary>
		string Path { get; }
		string Id { get; }
		/// <summary>
		/// May be null, as with files signed outside any task, such as module or package data cabs.
		/// </summary>
		string TaskId { get; }
	}

	/// <summary> Files to be signed with a theoretically indefinite life span, capable of refreshing the content to be signed </summary>
	/// <remarks> Like files signed outside of a task, such as module/package data cabs and cert discovery packages, or any task that forgets to mark as 'used'... </remarks>
	public interface IFileSigner
	{
		IEnumerable<ISignedFile> GetNewSignedFiles();
		ISignedFile GetNewSignedFile(Guid category);
		void ServerNotified(ISignedFile signed);
		void RemoveTemporaryFiles(string identifier);
		/// <summary>
		/// packageid is optional; category is a string here, whereas GetNewSignedFile and BuildCab
		/// take a Guid.
		/// </summary>
		IFileCacheEntry CacheSignedFile(string localPath, string category, Guid? packageid, string filename);
		/// <summary>
		/// Returns pending metadata only; what it describes becomes an ISignedFile after signing,
		/// through GetNewSignedFiles or GetNewSignedFile.
		/// </summary>
		IPendingSignedFile BuildCab(IFileCacheEntry file, Guid category);
	}
}
