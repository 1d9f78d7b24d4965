/*
 * Builds deployment options for a non-VPM package from one task data object. These cover how to
 * install (device context, retry and timeout constants, a quoted file name plus arguments), when
 * to install, and when the install counts as complete. The constructor resolves and deduplicates
 * the package paths once, and both criteria lists share them; in each list every entry but the
 * last is joined with Or and the last is marked End. For uninstall packages, the application
 * version is swapped for one whose minor, build and revision are 99999 before any file comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WorkSpaceOne.Enums;
using WorkSpaceOne.Extensions;
using WorkSpaceOne.Models.SVM_Models;
using WorkSpaceOne.Models.WorkSpaceOne;

namespace WorkSpaceOne.Builders
{
    internal class SpsDeploymentOptionsBuilder
    {
        private readonly SvmTaskData _svmData;
        private readonly DataContingencyBuilder _builder;
        /// <summary>
        /// Resolved, distinct package paths. Because they are distinct, the equality check against
        /// _paths.Last() marks only the final entry with End; a duplicate of the last path would
        /// otherwise end the chain early.
        /// </summary>
        private readonly string[] _paths;

        internal SpsDeploymentOptionsBuilder(SvmTaskData svmData)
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
            // A null DeviceRestart counts as no match and gives DoNotRestart.
            if (_svmData.DeviceRestart?.Contains(Constants.DeviceRestartValue) == true)
            {
                return "ForceRestart";
            }

            return "DoNotRestart";
        }

        private string GetInstallCommandLine()
        {
            //1. Package File Path
            //2. Command Arguments
            string[] commandChunks = new[] { $"\"{System.IO.Path.GetFileName(_svmData.PackageFilePath)}\"", _svmData.InstallCommandArgs };
            // The quoted file name is never empty, since even a null path yields a pair of quotes,
            // so the filter only drops missing arguments. For example, C:\pkg\setup.exe with /S
            // gives "setup.exe" /S.
            return string.Join(" ", commandChunks.Where(e => !string.IsNullOrEmpty(e)));
        }

        private IEnumerable<string> GetResolvedPackagePaths(IList<PackagePath> paths)
        {
            var resolvedPaths = new List<string>();

            try
            {
                var stringBuilder = new System.Text.StringBuilder();

                foreach (var packagePath in paths)
                {
                    // Only the path variable of the first CSIDL is used as a prefix; entries
                    // without CSIDLs keep FilePath as it is.
                    stringBuilder.Append(packagePath.Csidls?.Any() == true ? WorkSpaceOne.Helpers.WorkSpaceOneHelper.GetPathVariable(packagePath.Csidls.First()) : string.Empty);
                    resolvedPaths.Add($"{stringBuilder}{packagePath.FilePath}");
                    // Clearing after each entry keeps one prefix from leaking into the next path.
                    stringBuilder.Clear();
                }

                return resolvedPaths;
            }
            catch (Exception)
            {
                // Any failure, including a null list, returns whatever was resolved before it
                // (possibly nothing) instead of throwing.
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
            var version = _svmData.PackageType == SpsPackageType.Uninstall ? new Version(_svmData.ApplicationVersion.Major, 99999, 99999, 99999) : _svmData.ApplicationVersion;

            foreach (var packagePath in _paths)
            {
                // Always-installable packages get no file criteria here, which leaves the list
                // empty.
                if (!_svmData.IsAlwaysInstallable)
                {
                    list.Add(_builder.GetFileExistsDataContingency(version,
                        VersionConditionType.LessThan, packagePath,
                        CriteriaType.FileExists,
                        packagePath == _paths.Last() ? LogicalConditionType.End : LogicalConditionType.Or));
                }
            }

            return list;

        }

        private string GetResolvedRegistryPath()
        {
            return $@"HKLM\Software\Galmevik\Updates\Installed\{_svmData.ApplicationUniqueId}";
        }

        private string GetResolvedRegistryWow64Path()
        {
            return $@"HKLM\Software\Wow6432Node\Galmevik\Updates\Installed\{_svmData.ApplicationUniqueId}";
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
            // The registry checks come first: one under the native key and one under Wow6432Node,
            // joined with Or.
            list.Add(_builder.GetRegistryExistsDataContingency(VersionConditionType.EqualTo,
                _svmData.ApplicationUniqueId,
                GetResolvedRegistryPath(),
                LogicalConditionType.Or));
            // This second registry check ends the chain only when no paths follow it.
            list.Add(_builder.GetRegistryExistsDataContingency(VersionConditionType.EqualTo,
                _svmData.ApplicationUniqueId,
                GetResolvedRegistryWow64Path(),
                _paths.Length == 0 ? LogicalConditionType.End : LogicalConditionType.Or));
            Version version = _svmData.PackageType == SpsPackageType.Uninstall ? new Version(_svmData.ApplicationVersion.Major, 99999, 99999, 99999) : _svmData.ApplicationVersion;

            foreach (var packagePath in _paths)
            {
                // Uninstalls get a single GreaterThan check per path against the inflated version,
                // with no EqualTo check.
                if (_svmData.PackageType == SpsPackageType.Uninstall)
                {
                    list.Add(_builder.GetFileExistsDataContingency(version,
                        VersionConditionType.GreaterThan, packagePath,
                        CriteriaType.FileExists,
                        packagePath == _paths.Last() ? LogicalConditionType.End : LogicalConditionType.Or));
                }
                else
                {
                    // Always-installable packages also get a GreaterThan check, so each path
                    // yields GreaterThan (Or) and then EqualTo. For example, two paths give
                    // Greater, Equal, Greater, Equal-End after the two registry checks.
                    if (_svmData.IsAlwaysInstallable)
                    {
                        list.Add(_builder.GetFileExistsDataContingency(version,
                           VersionConditionType.GreaterThan, packagePath,
                           CriteriaType.FileExists,
                           LogicalConditionType.Or));
                    }

                    list.Add(_builder.GetFileExistsDataContingency(version,
                        VersionConditionType.EqualTo, packagePath,
                        CriteriaType.FileExists,
                        packagePath == _paths.Last() ? LogicalConditionType.End : LogicalConditionType.Or));
                }
            }

            return list;
        }
    }
}
