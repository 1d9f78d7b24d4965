namespace Welrotec.SVM.Patch.Daemon
{
	/// <summary> The way a cache should handle a conflict if an item already exists when you try to add it </summary>
	public enum CacheConflict
	{
		/// <summary> Throw an exception </summary>
		Exception,
		/// <summary> Use the existing cached version of the file </summary>
		Reuse,
		/// <summary> Create a new version of the file, replacing the cached file </summary>
		Replace,
	}
}
