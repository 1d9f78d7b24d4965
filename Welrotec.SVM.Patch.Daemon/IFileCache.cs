using System;
using System.Threading.Tasks;

namespace Welrotec.SVM.Patch.Daemon
{
	/// <summary>
	/// Cached items are never modified once cached, so changing content means removing the entry
	/// and allocating or copying a new one under new options.
	/// </summary>
	public interface IFileCache
	{
		/// <summary> Gets, downloads or caches an item for use by the Daemon; this item will not be modified once it is cached </summary>
		Task<IFileCacheEntry> GetFileAsync(FileCacheOptions options);
		/// <summary> Synchronously allocates space for a file, pausing execution until the space is allocated </summary>
		IFileCacheEntry AllocateFile(FileCacheOptions options, Action<IFileCacheEntry> populate);
		/// <summary> Asynchronously allocates space for a file </summary>
		Task<IFileCacheEntry> AllocateFileAsync(FileCacheOptions options, Func<IFileCacheEntry, Task> populate);
		/// <summary> Removes a single cached item; entry is no longer usable or valid once removed </summary>
		void Remove(IFileCacheEntry entry);
		/// <summary> Removes all cached items cached on or before the specified time </summary>
		/// <param name="threshold">Items cached at or after this time are retained</param>
		void RemoveEntriesCreatedBefore(DateTimeOffset threshold);
		/// <summary> Removes all cached items which were assigned a Category Guid, and have the provided Category Guid identifier </summary>
		/// <param name="category">The category of items to remove</param>
		void RemoveEntriesByCategory(Guid category);
		/// <summary> Copies or moves a local file to the cache for use by the Daemon, like a typical Get returns a local immutable file </summary>
		IFileCacheEntry CopyLocalFile(string localPath, FileCacheOptions options);
	}
}
