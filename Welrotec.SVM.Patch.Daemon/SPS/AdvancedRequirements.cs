/*
 * Defines comparison operators and processor architecture codes for package requirements.
 */
namespace Welrotec.SVM.Patch.Daemon.SPS
{
	enum Comparison
	{
		LessThan,
		GreaterThan,
		GreaterThanOrEqualTo
	}

	enum ProcessorArchitecture
	{
		x86 = 0,
		amd64 = 9
	}
}
