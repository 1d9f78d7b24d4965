/*
 * Builds deployment options for a VPM package from one task data object. The shape matches the
 * non-VPM builder, but there is no uninstall handling and no registry checks. The install command
 * runs .msi files through msiexec /i and other files by their quoted name, followed by any
 * arguments. The completion criteria start with an app-exists check on the product code when the
 * package is an .msi, then add file checks for each resolved, distinct path, joined with Or and
 * ending with End on the last path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WorkSpaceOne.Enums;
using WorkSpaceOne.Extensions;
using WorkSpaceOne.Helpers;
using WorkSpaceOne.Models.SVM_Models;
using WorkSpaceOne.Models.WorkSpaceOne;

namespace WorkSpaceOne.Builders
{
    internal class VpmDeploymentOptionsBuilder
    {
        private readonly SvmTaskData _svmData;
        private readonly DataContingencyBuilder _builder;
        /// <summary>
        /// Kept distinct because the End marker is chosen by equality with the last path; a repeat
        /// of that path earlier in the array would also get End.
        /// </summary>
        private readonly string[] _paths;

        internal VpmDeploymentOptionsBuilder(SvmTaskData svmData)
        {
            _svmData = svmData;
            _builder = new DataContingencyBuilder(_svmData);
            _paths = GetResolvedPackagePaths(_svmData.PackagePaths).Distinct().ToArray();
        }
        internal DeploymentOptions GetDeploymentOptions()
        {
            var options = new DeploymentOptions
            {
                WhenToInstall = GetWhenToInstallOptions(),
                HowToInstall = GetHowToInstallOptions(),
                WhenToCallInstallComplete = GetWhenToCallInstallCompleteOptions()
            };

            return options;
        }

        private HowToInstall GetHowToInstallOptions()
        {
            var howToInstallOptions = new HowToInstall
            {
                InstallContext = "DEVICE",
                DeviceRestart = GetRestartValue(),
                RetryCount = Constants.RetryCount,
                RetryIntervalInMinutes = Constants.RetryIntervalInMinutes,
                InstallTimeoutInMinutes = Constants.InstallTimeoutInMinutes,
                InstallCommand = GetInstallCommandLine(),
                AdminPrivileges = true
            };

            return howToInstallOptions;
        }

        private string GetRestartValue()
        {
            // A null DeviceRestart gives DoNotRestart.
            if (_svmData.DeviceRestart?.Contains(Constants.DeviceRestartValue) == true)
            {
                return "ForceRestart";
            }

            return "DoNotRestart";
        }

        private string GetInstallCommandLine()
        {
            //1. Install Command
            //2. Command Arguments
            string[] commandChunks = new[] { GetInstallCommand(), _svmData.InstallCommandArgs };
            // Empty or null arguments are dropped, so no trailing space is left after the command.
            return string.Join(" ", commandChunks.Where(e => !string.IsNullOrEmpty(e)));
        }

        private string GetInstallCommand()
        {
            // The extension match ignores case: setup.MSI gives msiexec.exe /i "setup.MSI", while
            // tool.exe gives just "tool.exe".
            var installCommand = Path.GetExtension(_svmData.PackageFilePath).Equals(".msi", StringComparison.OrdinalIgnoreCase)
                 ? "msiexec.exe /i \"" + Path.GetFileName(_svmData.PackageFilePath) + "\""
                 : $"\"{Path.GetFileName(_svmData.PackageFilePath)}\"";

            return installCommand;
        }

        private IEnumerable<string> GetResolvedPackagePaths(IList<PackagePath> paths)
        {
            var resolvedPaths = new List<string>();

            try
            {
                var stringBuilder = new System.Text.StringBuilder();

                foreach (var packagePath in paths)
                {
                    // Only the first CSIDL's path variable is used as a prefix.
                    stringBuilder.Append(packagePath.Csidls?.Any() == true ? WorkSpaceOneHelper.GetPathVariable(packagePath.Csidls.First()) : string.Empty);
                    resolvedPaths.Add($"{stringBuilder}{packagePath.FilePath}");
                    stringBuilder.Clear();
                }

                return resolvedPaths;
            }
            catch (Exception)
            {
                // On any exception, including a null list, the paths resolved so far are returned.
                return resolvedPaths;
            }
        }

        private WhenToInstall GetWhenToInstallOptions()
        {
            var whenToInstall = new WhenToInstall()
            {
                DataContingencies = GetDataContingencies()
            };

            return whenToInstall;
        }

        private IList<IDataContingency> GetDataContingencies()
        {
            var list = new List<IDataContingency>();

            // Unlike the non-VPM builder, this version is never inflated for uninstalls.
            var version = _svmData.ApplicationVersion;

            foreach (var packagePath in _paths)
            {
                if (!_svmData.IsAlwaysInstallable) //Check whether Package is always installable. If not add file exists criteria for < Version
                {
                    list.Add(_builder.GetFileExistsDataContingency(version,
                        VersionConditionType.LessThan, packagePath,
                        CriteriaType.FileExists,
                        packagePath == _paths.Last() ? LogicalConditionType.End : LogicalConditionType.Or));
                }
            }

            return list;

        }

        private WhenToCallInstallComplete GetWhenToCallInstallCompleteOptions()
        {
            var whenToCallInstallComplete = new WhenToCallInstallComplete
            {
                CriteriaList = GetCriteriaList(),
                IdentifyApplicationBy = "DefiningCriteria",
                UseAdditionalCriteria = true
            };

            return whenToCallInstallComplete;
        }

        private IList<IDataContingency> GetCriteriaList()
        {
            var list = new List<IDataContingency>();
            var version = _svmData.ApplicationVersion;

            // The app-exists check is the only criterion not tied to a path; when there are no
            // paths it ends the chain itself.
            if (Path.GetExtension(_svmData.PackageFilePath).ToLower() == ".msi") //Criteria to determine whether Installation of Application has happened.
            {
                list.Add(_builder.GetAppExistsDataContingency(VersionConditionType.EqualTo,
                _paths.Length == 0 ? LogicalConditionType.End : LogicalConditionType.Or));
            }

            foreach (var packagePath in _paths)
            {
                if (_svmData.IsAlwaysInstallable)  //Add file exists with a > operator only for Always Installable packages.
                {
                    list.Add(_builder.GetFileExistsDataContingency(version,
                               VersionConditionType.GreaterThan, packagePath,
                               CriteriaType.FileExists,
                               LogicalConditionType.Or));
                }

                // For example, one path on an always-installable .msi package gives AppExists
                // (Or), GreaterThan (Or), EqualTo (End).
                list.Add(_builder.GetFileExistsDataContingency(version,
                    VersionConditionType.EqualTo, packagePath,
                    CriteriaType.FileExists,
                    packagePath == _paths.Last() ? LogicalConditionType.End : LogicalConditionType.Or));
            }

            return list;
        }

    }
}
