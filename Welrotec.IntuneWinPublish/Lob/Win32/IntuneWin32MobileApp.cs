/*
 * Describes a Win32 line-of-business app to publish, and turns it, together with the extracted
 * package data, into the Graph Win32LobApp sent on creation. ToCreate copies the requirement,
 * rule, install experience and return code settings directly. It takes the setup file and MSI
 * details from the package's detection metadata and derives the install and uninstall command
 * lines. For an .msi setup file both command lines are built around msiexec; otherwise the
 * caller's commands are used.
 */
using Welrotec.IntuneWinPublish.Lob.Win32.Extractor;
using Microsoft.Graph;
using System.Collections.Generic;
using System.IO;

namespace Welrotec.IntuneWinPublish.Lob.Win32
{
    public class IntuneWin32MobileApp : IntuneMobileApp
    {
        public WindowsArchitecture? ApplicableArchitectures { get; set; }
        public string InstallCommandLine { get; set; }
        public Win32LobAppInstallExperience InstallExperience { get; set; }
        public int? MinimumCpuSpeedInMHz { get; set; }
        public int? MinimumFreeDiskSpaceInMB { get; set; }
        public int? MinimumMemoryInMB { get; set; }
        public int? MinimumNumberOfProcessors { get; set; }
        public string MinimumSupportedWindowsRelease { get; set; }
        public Win32LobAppMsiInformation MsiInformation { get; set; }
        public IEnumerable<Win32LobAppReturnCode> ReturnCodes { get; set; }
        public IEnumerable<Win32LobAppRule> Rules { get; set; }
        public string SetupFilePath { get; set; }
        public string UninstallCommandLine { get; set; }

        public Win32LobApp ToCreate(IntuneWinPackage intunePackage, string convertedPackagePath)
        {
            var createApp = new Win32LobApp();

            // The base-class setters run first, so the assignments below win for any property that
            // both of them set.
            SetBasicProperties(createApp);
            SetMandatoryProperties(createApp);
            createApp.InstallCommandLine = GetInstallCommandLine(intunePackage, InstallCommandLine);
            createApp.UninstallCommandLine = GetUninstallCommandLine(intunePackage, UninstallCommandLine, InstallCommandLine);
            createApp.ApplicableArchitectures = ApplicableArchitectures;
            createApp.MinimumFreeDiskSpaceInMB = MinimumFreeDiskSpaceInMB;
            createApp.MinimumMemoryInMB = MinimumMemoryInMB;
            createApp.MinimumNumberOfProcessors = MinimumNumberOfProcessors;
            createApp.MinimumCpuSpeedInMHz = MinimumCpuSpeedInMHz;
            createApp.MinimumSupportedWindowsRelease = MinimumSupportedWindowsRelease;
            // Null when the package or its metadata is missing, because of the null-conditional
            // chain.
            createApp.SetupFilePath = intunePackage?.IntuneApplicationInfo?.SetupFile;
            createApp.Rules = Rules;
            createApp.InstallExperience = InstallExperience;
            createApp.ReturnCodes = ReturnCodes;
            // The Graph file name comes from the converted package path, e.g. C:\out\App.intunewin
            // gives App.intunewin, even when the publisher extracted from a renamed copy.
            createApp.FileName = Path.GetFileName(convertedPackagePath);
            createApp.MsiInformation = GetMsiInformation(intunePackage);

            return createApp;
        }

        public Win32LobAppMsiInformation GetMsiInformation(IntuneWinPackage intunePackage)
        {
            // A null package or a missing MsiInfo element gives null, so non-MSI packages send no
            // MSI information.
            var msiFileInfo = intunePackage?.IntuneApplicationInfo?.MsiFileInfo;

            if (msiFileInfo != null)
            {
                // ProductName comes from the package display name rather than an MSI field; an
                // execution context of "User" maps to PerUser and anything else to PerMachine.
                return new Win32LobAppMsiInformation
                {
                    ProductCode = msiFileInfo.MsiProductCode,
                    ProductVersion = msiFileInfo.MsiProductVersion,
                    UpgradeCode = msiFileInfo.MsiUpgradeCode,
                    RequiresReboot = msiFileInfo.MsiRequiresReboot,
                    PackageType = msiFileInfo.MsiExecutionContext == "User" ?
                        Win32LobAppMsiPackageType.PerUser :
                        Win32LobAppMsiPackageType.PerMachine,
                    ProductName = intunePackage?.IntuneApplicationInfo?.DisplayName,
                    Publisher = msiFileInfo.MsiPublisher
                };
            }

            return null;
        }

        private string GetInstallCommandLine(IntuneWinPackage intunePackage, string installCommandLine)
        {
            var setupFile = intunePackage?.IntuneApplicationInfo?.SetupFile;
            // Path.GetExtension keeps the dot and the comparison is case-sensitive, so "Setup.MSI"
            // takes the non-MSI branch; a null setup file also falls through.
            if (Path.GetExtension(setupFile) == ".msi")
            {
                // Example: setup file Setup.msi with extra arguments "/norestart" gives msiexec /i
                // "Setup.msi" /q /norestart.
                return $@"msiexec /i ""{setupFile}"" /q {installCommandLine}";
            }

            return installCommandLine;
        }
        private string GetUninstallCommandLine(IntuneWinPackage intunePackage, string uninstallCommandLine, string installCommandLine)
        {
            var setupFile = intunePackage?.IntuneApplicationInfo?.SetupFile;
            if (Path.GetExtension(setupFile) == ".msi")
            {
                // For MSI packages the uninstall uses the product code from the detection metadata
                // and ignores any supplied uninstall command.
                return $@"msiexec /x ""{intunePackage?.IntuneApplicationInfo?.MsiFileInfo?.MsiProductCode}"" /q";
            }

            // An empty uninstall command falls back to the caller's install command line.
            if (string.IsNullOrEmpty(uninstallCommandLine))
            {
                return installCommandLine;
            }

            return uninstallCommandLine;
        }
    }
}
