/*
 * Holds shared constants for the package conversion code.
 */
namespace Welrotec.IntuneWinConversion
{
    internal static class Constants
    {
        public const string INTUNEWIN = "intunewin";
        public const int OPERATION_TIMEOUT_PERIOD_EXPIRED_CODE = 1460;
    }
}
