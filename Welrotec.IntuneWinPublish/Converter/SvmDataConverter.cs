/*
 * Turns an SvmData package description into an IntuneWin32MobileApp, filling in architecture,
 * description, publisher, command lines, restart behavior, return codes and rules.
 * GetIntunePublishData is the entry point. It calls GetRules, which writes a PowerShell detection
 * script into an Intune folder beside the source file and then embeds that script, base64-encoded,
 * as the detection rule. The script is built in a fixed order: version bounds, the path array,
 * helper functions, then the checks that end in exit 0 or exit 1. SPS packages also get registry
 * requirement rules and a registry check in the script, and MSI packages with a product code get a
 * WMI product check.
 */
using Welrotec.IntuneWinPublish.Lob.Win32;
using Microsoft.Graph;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using WorkSpaceOne.Extensions;

namespace Welrotec.IntuneWinPublish.Converter
{
    internal class SvmDataConverter
    {
        /// <summary>
        /// Restart code that makes GetRestartValue choose a forced restart when it appears in
        /// SvmData.DeviceRestart.
        /// </summary>
        internal const int DeviceRestartValue = 3;
        /// <summary>
        /// The GalmevikCustomNaming value that makes GetPublisher report "Galmevik" as the
        /// publisher.
        /// </summary>
        internal const string GalmevikCustomNamingVal = "1";

        /// <summary>
        /// Maps numeric folder keys from package paths to the PowerShell environment expressions
        /// that GetRules prefixes to file paths. The ${env:...} form is needed for
        /// ProgramFiles(x86) because the variable name contains parentheses.
        /// </summary>
        private static readonly Dictionary<int, string> FilePathDictionary = new Dictionary<int, string>()
        {
            { 0x1a, "$env:APPDATA" },
            { 0x1c, "$env:LOCALAPPDATA" },
            { 0x24, "$env:SystemRoot" },
            { 0x26, "$env:ProgramFiles" },
            { 0x28, "$env:USERPROFILE" },
            { 0x2a, "${env:ProgramFiles(x86)}" }
        };




        /// <summary>
        /// sourceFile is stored on the app and is also used by GetRules to place the generated
        /// script, so its directory must be writable. The install always runs as System and the
        /// minimum Windows release is fixed at 1607. SpsApplicationName stays empty unless
        /// IsSpsPackage is set; in that case ApplicationName loses its directory and extension, so
        /// C:\x\tool.exe gives tool.
        /// </summary>
        internal IntuneWin32MobileApp GetIntunePublishData(SvmData svmData, string sourceFile, string extension)
        {
            return new IntuneWin32MobileApp()
            {
                SourceFile = sourceFile,
                ApplicableArchitectures = GetSupportedArchitecture(svmData.Architecture),
                DisplayName = svmData.DisplayName,
                SpsApplicationName = svmData.IsSpsPackage ? Path.GetFileNameWithoutExtension(svmData.ApplicationName) : string.Empty,
                Description = GetPackageDescription(svmData),
                InstallCommandLine = GetInstallCommandLine(svmData, extension),
                UninstallCommandLine = svmData.UninstallCommandLine,
                Publisher = GetPublisher(svmData),
                MinimumSupportedWindowsRelease = "1607",
                Rules = GetRules(svmData, sourceFile, extension),
                InstallExperience = new Win32LobAppInstallExperience()
                {
                    RunAsAccount = RunAsAccountType.System,
                    DeviceRestartBehavior = GetRestartValue(svmData.DeviceRestart),
                },
                ReturnCodes = GetReturnCodes()
            };
        }

        /// <summary>
        /// Maps the package's architecture keyword to Intune flags. "both32and64" combines X86 and
        /// X64, and any other value, null included, falls back to X64 alone.
        /// </summary>
        internal WindowsArchitecture GetSupportedArchitecture(string architecture)
        {
            switch (architecture)
            {
                case "only64":
                    return WindowsArchitecture.X64;
                case "only32":
                    return WindowsArchitecture.X86;
                case "both32and64":
                    return WindowsArchitecture.X86 | WindowsArchitecture.X64;
                default:
                    return WindowsArchitecture.X64;
            }
        }

        private string GetPackageDescription(SvmData svmData)
        {
            // Company and description come from attributes on this converter's own assembly. If
            // either attribute is missing, ?. yields null and the interpolation prints nothing for
            // it, leaving a double space after "Made by".
            var assembly = GetType().Assembly;
            var companyName = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
            var desc = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;
            // The first two lines are always present. The csi_ key/value lines below are added
            // only when their source value is set, and all lines are joined with CRLF.
            List<string> stringList = new List<string>
            {
                $"Made by {companyName} {desc}",
                (svmData.ProductId != null) ? "csi_product_id:" + svmData.ProductId :"No product id- Custom Package",
                
            };
            // WizardId and PatchedVersion are tested only against null, so an empty string still
            // produces a line such as "csi_wizard_id:". The lines after these use IsNullOrEmpty
            // and skip empty values.
            if (svmData.WizardId != null) { stringList.Add("csi_wizard_id:" + svmData.WizardId); }
            if (svmData.PatchedVersion != null) { stringList.Add("csi_version:" + svmData.PatchedVersion); }
            if (!string.IsNullOrEmpty(svmData.VpmId)) { stringList.Add("csi_vpm_id:" + svmData.VpmId); }
            if (!string.IsNullOrEmpty(svmData.TemplateId)) { stringList.Add("csi_template_id:" + svmData.TemplateId); }
            if (!string.IsNullOrEmpty(svmData.PackageSha1Hash)) { stringList.Add("csi_package_sha1_hash:" + svmData.PackageSha1Hash); }
            if (!string.IsNullOrEmpty(svmData.TaskId)) { stringList.Add("csi_task_id:" + svmData.TaskId); }
            // Architecture, package GUID and creation time are always appended. The "D" format
            // gives the hyphenated GUID form, and the time is taken in UTC, so the text does not
            // depend on the publishing machine's time zone.
            stringList.Add("csi_arch:" + svmData.Architecture);
            stringList.Add("csi_package_guid:" + svmData.PackageGuid.ToString("D"));
            stringList.Add("csi_creation_date:" + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            return string.Join("\r\n", stringList);
        }

        /// <summary>
        /// Returns "Galmevik" when GalmevikCustomNaming equals "1" by ordinal, case-sensitive
        /// comparison, and the package's own Publisher otherwise. GalmevikCustomNaming must not be
        /// null, because Equals is called on it.
        /// </summary>
        private string GetPublisher(SvmData svmData)
        {
            return svmData.GalmevikCustomNaming.Equals(GalmevikCustomNamingVal) ? "Galmevik" : svmData.Publisher;
        }

        /// <summary>
        /// Chooses Force only when the array holds 3: {1, 3} gives Force, while {1} or an empty
        /// array gives Suppress. The int constant widens to long for the LINQ Contains call.
        /// </summary>
        private Win32LobAppRestartBehavior GetRestartValue(long[] deviceRestart)
        {
            return deviceRestart.Contains(DeviceRestartValue) ? Win32LobAppRestartBehavior.Force : Win32LobAppRestartBehavior.Suppress;
        }

        /// <summary>
        /// Looks up the environment expression for a numeric folder key in FilePathDictionary
        /// through the DictionaryExtensions helper.
        /// </summary>
        internal string GetPathVariable(int pathKey)
        {
            return DictionaryExtensions.GetValueFromKey(FilePathDictionary, pathKey);
        }
        
        /// <summary>
        /// Builds the package's key in the 64-bit registry view, in the HKLM: drive form. Both
        /// AddRegistryRules and GetRegistryCondition use it.
        /// </summary>
        private string GetResolvedRegistryPath(string applicationUniqueId)
        {
            return @"HKLM:\Software\Galmevik\Updates\Installed\" + applicationUniqueId;
        }

        /// <summary>
        /// Builds the same key under Wow6432Node, where 32-bit programs' HKLM\Software writes land
        /// on 64-bit Windows, so both registry views can be checked.
        /// </summary>
        private static string GetResolvedWow64RegistryPath(string applicationUniqueId)
        {
            return @"HKLM:\SOFTWARE\Wow6432Node\Galmevik\Updates\Installed\" + applicationUniqueId;
        }

        /// <summary>
        /// Fixed exit-code table: 0 and 1707 count as success, 3010 as soft reboot, 1641 as hard
        /// reboot and 1618 as retry.
        /// </summary>
        private IEnumerable<Win32LobAppReturnCode> GetReturnCodes()
        {
            var returnCodesCollection = new List<Win32LobAppReturnCode>
            {
                new Win32LobAppReturnCode()
                {
                    ReturnCode = 0,
                    Type =  Win32LobAppReturnCodeType.Success
                },
                new Win32LobAppReturnCode()
                {
                    ReturnCode =  1707,
                    Type =  Win32LobAppReturnCodeType.Success
                },
                new Win32LobAppReturnCode()
                {
                    ReturnCode =  3010,
                    Type =  Win32LobAppReturnCodeType.SoftReboot
                },
                new Win32LobAppReturnCode()
                {
                    ReturnCode =  1641,
                    Type =  Win32LobAppReturnCodeType.HardReboot
                },
                new Win32LobAppReturnCode()
                {
                    ReturnCode =  1618,
                    Type =  Win32LobAppReturnCodeType.Retry
                }
            };
            return returnCodesCollection;
        }



        /// <summary>
        /// Builds the rule list and, as a side effect, the detection script file. The conditions
        /// are computed before the script is opened because WriteDetectionScript only receives the
        /// finished strings. The returned list holds the SPS registry requirement rules, when they
        /// are added, followed by the single script detection rule.
        /// </summary>
        private IEnumerable<Win32LobAppRule> GetRules(SvmData svmData, string sourceFile, string extension)
        {
            var rules = new List<Win32LobAppRule>();
            var productCondition = GetProductCodeCondition(svmData, extension);
            AddRegistry(svmData, rules);
            var registryCondition = GetRegistryCondition(svmData);
            List<string> paths = new List<string>();

            // Each package path becomes one or more PowerShell path strings, one per folder key.
            // The prefix is left unescaped so that $env: still expands, while the file part is
            // escaped. For example, key 0x26 with \App\a.exe gives $env:ProgramFiles\App\a.exe.
            // Without keys, the escaped FilePath is used on its own.
            foreach (var filePath in svmData.PackagePaths)
            {
                if (filePath.Csidls?.Any() == true)
                {
                    foreach (var path in filePath.Csidls)
                    {
                        paths.Add(GetPathVariable(path) + EscapeForDoubleQuotedString(filePath.FilePath));
                    }
                }
                else paths.Add(EscapeForDoubleQuotedString(filePath.FilePath));
            }

            // The script goes into an Intune folder beside the source file and is named after it,
            // so C:\pkg\app.msi gives C:\pkg\Intune\app.ps1.
            var intuneSubDir = Path.Combine(Path.GetDirectoryName(sourceFile), "Intune");
            if (!System.IO.Directory.Exists(intuneSubDir))
            {
                System.IO.Directory.CreateDirectory(intuneSubDir);
            }
            var scriptFilePath = Path.Combine(intuneSubDir, (Path.GetFileNameWithoutExtension(sourceFile) + ".ps1"));
            // Any script left from an earlier run under the same name is removed before the new
            // one is written.
            if (System.IO.File.Exists(scriptFilePath))
            {
                System.IO.File.Delete(scriptFilePath);
            }

            // The using block closes the writer before Base64Encode reads the file back. Without
            // it, buffered text could be missing from the encoded rule.
            using (var sw = System.IO.File.CreateText(scriptFilePath))
            {
                WriteVersionVariables(svmData, sw);
                // Paths a and b produce "a","b", with a trailing comma. TrimEnd drops that comma,
                // giving $paths = @("a","b"). With no paths the builder is empty and $paths is
                // never defined.
                var pathValues = GetPathValues(paths);
                if (!string.IsNullOrEmpty(pathValues.ToString()))
                {
                    sw.WriteLine("$paths = @(" + pathValues.ToString().TrimEnd(',') + ")" + Environment.NewLine);
                }

                #region do powershell actions

                // Always-installable packages skip the product and registry checks. $doInstall
                // starts at 1, so the package is reported as needing install when no listed file
                // exists. get-fileversion is written before the loop that calls it.
                if (svmData.AlwaysInstallable)
                {
                    sw.WriteLine("$doInstall = 1" + Environment.NewLine);
                    sw.WriteLine(Environment.NewLine + GetFileVersion() + Environment.NewLine);
                    sw.WriteLine(GetAlwaysInstallScript() + Environment.NewLine);
                }
                else
                {
                    WriteDetectionScript(sw, productCondition, registryCondition, pathValues);
                }
                #endregion
            }
            // The finished script is embedded, base64-encoded, as the only detection rule. It runs
            // without a signature check and not as a 32-bit process.
            rules.Add(new Win32LobAppPowerShellScriptRule()
            {
                ScriptContent = Base64Encode(scriptFilePath),
                RuleType =  Win32LobAppRuleType.Detection,
                OperationType =  Win32LobAppPowerShellScriptRuleOperationType.NotConfigured,
                Operator =  Win32LobAppRuleOperator.NotConfigured,
                EnforceSignatureCheck = false,
                RunAs32Bit = false
            });
            return rules;
        }

        /// <summary>
        /// Writes the detection body in dependency order: condition assignments, then the two
        /// helper functions, then the file check, then the tests. The registry and product tests
        /// each exit 0 as soon as one is true. The file test decides the rest: it exits 0 when
        /// get-fileVersionExists returns true, and exits 1 with "package applicable" otherwise.
        /// With no paths, the script has no final exit statement.
        /// </summary>
        private void WriteDetectionScript(StreamWriter sw, string productCondition, string registryCondition, StringBuilder pathValues)
        {
            if (!string.IsNullOrEmpty(productCondition))
            {
                sw.WriteLine(productCondition);
            }

            if (!string.IsNullOrEmpty(registryCondition))
            {
                sw.WriteLine(registryCondition);
            }
            sw.WriteLine(GetFileVersion() + Environment.NewLine);
            sw.WriteLine(GetApplicationPath() + Environment.NewLine);

            if (!string.IsNullOrEmpty(pathValues.ToString()))
            {
                sw.WriteLine("$fileExists = get-fileVersionExists $paths");
            }

            if (!string.IsNullOrEmpty(registryCondition))
            {
                sw.WriteLine("if($RegistryCondition)");
                sw.WriteLine("{");
                sw.WriteLine("exit 0");
                sw.WriteLine("}");
            }
            if (!string.IsNullOrEmpty(productCondition))
            {
                // Write instead of WriteLine keeps the opening brace on the same line, giving
                // if($ProductCodeCondition){.
                sw.Write("if($ProductCodeCondition)");
                sw.WriteLine("{");
                sw.WriteLine("exit 0");
                sw.WriteLine("}");
            }

            if (!string.IsNullOrEmpty(pathValues.ToString()))
            {
                sw.Write("if($fileExists)");
                sw.WriteLine("{");
                sw.WriteLine("exit 0");
                sw.WriteLine("}");
                sw.Write("else");
                sw.WriteLine("{");
                sw.WriteLine("Write-Host \"package applicable\"");
                sw.WriteLine("exit 1");
                sw.WriteLine("}");
            }
        }

        /// <summary>
        /// Quotes each path and puts a comma after every one, so a non-empty result always ends
        /// with a comma, which the caller trims.
        /// </summary>
        private static StringBuilder GetPathValues(List<string> paths)
        {
            var pathValues = new StringBuilder();
            foreach (var path in paths)
            {
                pathValues.Append("\"" + path + "\",");
            }
            return pathValues;
        }

        /// <summary>
        /// The lower bound prefers MinInstalledVersion and the upper bound prefers
        /// ApplicationVersion; when those are empty it falls back to MinimumVersion and
        /// PatchedVersion. The generated scripts treat the range as minimum inclusive and maximum
        /// exclusive.
        /// </summary>
        private static void WriteVersionVariables(SvmData svmData, StreamWriter sw)
        {
            var minVersion = string.IsNullOrEmpty(svmData.MinInstalledVersion) ? svmData.MinimumVersion : svmData.MinInstalledVersion;
            var maxVersion = string.IsNullOrEmpty(svmData.ApplicationVersion) ? svmData.PatchedVersion : svmData.ApplicationVersion;
            sw.WriteLine("$minimum_version =  \"" + EscapeForDoubleQuotedString(minVersion) + "\"");
            sw.WriteLine("$maximum_version = \"" + EscapeForDoubleQuotedString(maxVersion) + "\"");
        }

        /// <summary>
        /// Puts a backtick before each character PowerShell treats specially inside a double-quoted
        /// string: backtick, dollar, straight double quote, and the three typographic double quotes
        /// PowerShell also accepts as quotes. For example, a$b"c becomes a`$b`"c. Null is returned
        /// as null.
        /// </summary>
        private static string EscapeForDoubleQuotedString(string value)
        {
            if (value == null)
            {
                return null;
            }
            var builder = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (c == '`' || c == '$' || c == '"' || c == '\u201C' || c == '\u201D' || c == '\u201E')
                {
                    builder.Append('`');
                }
                builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Adds two requirement rules so the app applies only when the package's key is absent from
        /// both the 64-bit and the Wow6432Node view. The GUID uses the default "D" format, the same
        /// key the registry condition tests.
        /// </summary>
        private void AddRegistryRules(List<Win32LobAppRule> rules, SvmData svmData)
        {
            rules.Add(new Win32LobAppRegistryRule()
            {
                RuleType = Win32LobAppRuleType.Requirement,
                KeyPath = GetResolvedRegistryPath(svmData.PackageGuid.ToString()),
                OperationType = Win32LobAppRegistryRuleOperationType.DoesNotExist,
            });

            rules.Add(new Win32LobAppRegistryRule()
            {
                RuleType = Win32LobAppRuleType.Requirement,
                KeyPath = GetResolvedWow64RegistryPath(svmData.PackageGuid.ToString()),
                OperationType =  Win32LobAppRegistryRuleOperationType.DoesNotExist
            });
        }

        /// <summary>
        /// Reads the whole file as text and returns its UTF-8 bytes in base64. The writer must
        /// already have closed the file.
        /// </summary>
        public static string Base64Encode(string filePath)
        {
            var plainText = System.IO.File.ReadAllText(filePath);
            return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
        }

   
        /// <summary>
        /// Returns a PowerShell function that formats a file's FileMajorPart, FileMinorPart,
        /// FileBuildPart and FilePrivatePart as a.b.c.d, a form [version] casts accept. It must
        /// appear in the script before get-fileVersionExists or the always-install loop calls it.
        /// </summary>
        private static string GetFileVersion()
        {
            var verBuilder = new StringBuilder();
            verBuilder.Append("function get-fileversion{" + Environment.NewLine);
            verBuilder.Append("param([System.IO.FileInfo] $fileItem)" + Environment.NewLine);
            verBuilder.Append("$verInfo = $fileItem.VersionInfo" + Environment.NewLine);
            verBuilder.Append("\"{0}.{1}.{2}.{3}\"");
            verBuilder.Append(" -f" + Environment.NewLine);
            verBuilder.Append("$verInfo.FileMajorPart," + Environment.NewLine);
            verBuilder.Append("$verInfo.FileMinorPart," + Environment.NewLine);
            verBuilder.Append("$verInfo.FileBuildPart," + Environment.NewLine);
            verBuilder.Append("$verInfo.FilePrivatePart" + Environment.NewLine);
            verBuilder.Append("}");
            return verBuilder.ToString();
        }

        /// <summary>
        /// Emits get-fileVersionExists, which checks paths in order and stops at the first existing
        /// file. It returns $false when that file's version lies in [minimum, maximum), and $true
        /// when the version lies outside that range or no path exists. With bounds 1.0 and 2.0, a
        /// file at 1.5 gives $false and the caller exits 1 as applicable, while a file at 2.0 gives
        /// $true and exit 0.
        /// </summary>
        private static string GetApplicationPath()
        {
            var builder = new StringBuilder();
            builder.Append("function get-fileVersionExists($paths)" + Environment.NewLine);
            builder.Append("{" + Environment.NewLine);
            builder.Append("$appExists=$false" + Environment.NewLine + Environment.NewLine);
            builder.Append("foreach($path in $paths)" + Environment.NewLine);
            builder.Append("{" + Environment.NewLine);
            builder.Append("$fileVersion= get-fileversion $path" + Environment.NewLine);
            builder.Append("if(Test-Path $path)" + Environment.NewLine);
            builder.Append("{" + Environment.NewLine);
            builder.Append("if(([version]$fileVersion -ge [version]$minimum_version) -and ([version]$fileVersion -lt [version]$maximum_version))" + Environment.NewLine);
            builder.Append("{" + Environment.NewLine);
            builder.Append("Write-Host \"Found\" $path \"with version\" $fileVersion" + Environment.NewLine);
            builder.Append("$appExists=$false" + Environment.NewLine);
            builder.Append("break;" + Environment.NewLine);
            builder.Append("}" + Environment.NewLine);
            builder.Append("else" + Environment.NewLine);
            builder.Append("{" + Environment.NewLine);
            builder.Append("Write-Host \"Found\" $path \"with version\" $fileVersion" + Environment.NewLine);
            builder.Append("$appExists=$true" + Environment.NewLine);
            builder.Append("break;" + Environment.NewLine);
            builder.Append("}" + Environment.NewLine);
            builder.Append("}" + Environment.NewLine);
            builder.Append("else" + Environment.NewLine);
            builder.Append("{" + Environment.NewLine);
            builder.Append("Write-Host $path \"not found\"" + Environment.NewLine);
            builder.Append("$appExists=$true" + Environment.NewLine);
            builder.Append("}" + Environment.NewLine);
            builder.Append("}" + Environment.NewLine);
            builder.Append("return $appExists" + Environment.NewLine);
            builder.Append("}" + Environment.NewLine);
            return builder.ToString();
        }
        /// <summary>
        /// Emits the always-install loop, in which the first existing path decides. Its version
        /// sets $doInstall to 0 when it is at least $maximum_version, and to 1 otherwise. A missing
        /// file sets 1 and the loop moves on. The script then exits 1 with "Always - Install" or
        /// exits 0 with "Not applicable".
        /// </summary>
        private string GetAlwaysInstallScript()
        {
            var builder = new StringBuilder();
            builder.Append("foreach($path in $paths)" + Environment.NewLine);
            builder.Append("{" + Environment.NewLine);
            builder.Append("$fileVersion= get-fileversion $path" + Environment.NewLine);
            builder.Append("if(Test-Path $path)" + Environment.NewLine);
            builder.Append("{" + Environment.NewLine);
            builder.Append("if(([version]$fileVersion -ge [version]$maximum_version))" + Environment.NewLine);
            builder.Append("{" + Environment.NewLine);
            builder.Append("$doInstall = 0" + Environment.NewLine);
            builder.Append("break;" + Environment.NewLine);
            builder.Append("}" + Environment.NewLine);
            builder.Append("else" + Environment.NewLine);
            builder.Append("{" + Environment.NewLine);
            builder.Append("$doInstall = 1" + Environment.NewLine);
            builder.Append("break;" + Environment.NewLine);
            builder.Append("}" + Environment.NewLine);
            builder.Append("}" + Environment.NewLine);
            builder.Append("else" + Environment.NewLine);
            builder.Append("{" + Environment.NewLine);
            builder.Append("$doInstall = 1" + Environment.NewLine);
            builder.Append("}" + Environment.NewLine);
            builder.Append("}" + Environment.NewLine);
            builder.Append("if ($doInstall -eq 1)" + Environment.NewLine);
            builder.Append("{" + Environment.NewLine);
            builder.Append("Write-host \"Always - Install\"" + Environment.NewLine);
            builder.Append("exit 1" + Environment.NewLine);
            builder.Append("}" + Environment.NewLine);
            builder.Append("else" + Environment.NewLine);
            builder.Append("{" + Environment.NewLine);
            builder.Append("Write-host \"Not applicable\"" + Environment.NewLine);
            builder.Append("exit 0" + Environment.NewLine);
            builder.Append("}" + Environment.NewLine);
            return builder.ToString();
        }
        /// <summary>
        /// Registry requirement rules are added only for SPS packages.
        /// </summary>
        private void AddRegistry(SvmData svmData, List<Win32LobAppRule> rules)
        {
            if (svmData.IsSpsPackage)
            {
                AddRegistryRules(rules, svmData);
            }
        }

        /// <summary>
        /// For SPS packages, returns a PowerShell assignment that is true when the package key
        /// exists in either registry view. Otherwise it returns an empty string, which makes
        /// WriteDetectionScript skip both the assignment and its test.
        /// </summary>
        private string GetRegistryCondition(SvmData svmData)
        {
            return svmData.IsSpsPackage ? ("$RegistryCondition = [bool](Test-Path '" + GetResolvedRegistryPath(svmData.PackageGuid.ToString()) + "') -or (Test-Path '" + GetResolvedWow64RegistryPath(svmData.PackageGuid.ToString()) + "')") : string.Empty;
        }

        /// <summary>
        /// Applies only when extension is exactly ".msi", compared case-sensitively, and
        /// ProductCode is non-empty. Single quotes in the code are doubled so it stays inside the
        /// PowerShell single-quoted pattern. The assignment queries Win32_Product and matches
        /// IdentifyingNumber with -match, which is a regular-expression comparison.
        /// </summary>
        private static string GetProductCodeCondition(SvmData svmData, string extension)
        {
            return extension ==  ".msi" && !string.IsNullOrEmpty(svmData.ProductCode) ? "$ProductCodeCondition = [bool](Get-WmiObject -Class win32_product | Where-Object -FilterScript {$_.IdentifyingNumber -match '"+ svmData.ProductCode.Replace("'", "''") + "'})" : string.Empty;
        }

        /// <summary>
        /// SPS packages run through sps.exe with the package's arguments. .exe files, matched
        /// case-insensitively, get the quoted application name in front, so setup.exe with /S gives
        /// "setup.exe" /S. Any other extension uses InstallCommandLine unchanged.
        /// </summary>
        private static string GetInstallCommandLine(SvmData svmData, string extension)
        {
            if (svmData.IsSpsPackage)
            {
                return string.Format("sps.exe {0}",svmData.InstallCommandLine);
            }

           
                if (extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    return $"\"{svmData.ApplicationName}\" {svmData.InstallCommandLine}";

                }

                return svmData.InstallCommandLine;
            
        }


    }
}
