/*
 * Defines the server kind and the published package summary.
 */
namespace Welrotec.SVM.Patch.Daemon
{
	public enum ServerType
	{
		Wsus
	}

	public interface IPackageInfo
	{
		System.Guid Id { get; }
		bool IsApproved { get; }
		string Description { get; }
	}
}
