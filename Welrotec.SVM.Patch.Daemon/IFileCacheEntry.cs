using System;

namespace Welrotec.SVM.Patch.Daemon
{
	/// <summary> 
	/// Metadata about a cached item. Returned from allocating or retrieving cache items, gives access to properties that cannot be used to force changes to the expected file contents or definition.
	/// Get/Allocate with a FileCacheOptions, or delete the cached item, if a conflict or validation issue arises
	/// </summary>
	public interface IFileCacheEntry
	{
		Uri SourceUri { get; }
		string LocalPath { get; }
		Guid? Category { get; }
		string TaskId { get; }
		bool IsSigned { get; }
		/// <summary>
		/// Both hashes describe the cached file, which is not modified after caching, so they hold
		/// for as long as the entry is valid.
		/// </summary>
		string Sha1Hash { get; }
		string Sha256Hash { get; }
		string OriginalName { get; }
		DateTimeOffset CreateTime { get; }
		string SubFolder { get; }
	}
}
