/*
 * Lists special handling options; value 2 has no named member.
 */
namespace Welrotec.SVM.Patch.Daemon.Serialization
{
	public enum SpecialHandler
	{
		None = 0,
		SimplifyLanguages = 1,
		RebootRequired = 3
	}
}
