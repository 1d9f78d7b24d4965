/*
 * Shared literals for the builders: restart and retry settings, the install timeout, model and
 * criteria labels, an uninstall command line, and registry path templates whose {0} placeholder
 * string.Format fills with an application id.
 */
namespace WorkSpaceOne
{
    internal static class Constants
    {
        internal const string Enterprise = "Enterprise";
        internal const string Desktop = "12";
        internal const string OnDemand = "OnDemand";
        internal const int DeviceRestartValue = 3;
        internal const string DoNotRestart = "DoNotRestart";
        internal const string ForceRestart = "ForceRestart";
        internal const int RetryCount = 3;
        internal const int RetryIntervalInMinutes = 5;
        internal const int InstallTimeoutInMinutes = 60;
        internal const string Device = "DEVICE";
        internal const string DefiningCriteria = "DefiningCriteria";
        internal const int DesktopModelId = 83;
        internal const string DesktopModelName = "Desktop";
        internal const string Input = "INPUT";
        internal const string TempUnInstall = "uninstall.exe /s";
        /// <summary>
        /// GetResolvedRegistryPath reads this template; the Wow6432Node variant below has the same
        /// placeholder.
        /// </summary>
        internal const string RegistryPathTemplate = @"HKLM\Software\Galmevik\Updates\Installed\{0}";
        internal const string RegistryWow64PathTemplate = @"HKLM\Software\Wow6432Node\Galmevik\Updates\Installed\{0}";
    }
}
