/*
 * Builds a WSUS software distribution package from an installer file and saves it into the file
 * cache as a .sdp file. BuildSdp stores an SpsMetadata in the Meta field, which CreateSdp,
 * GetPackageDescription and CreateRules all read, so BuildSdp must run first and one instance
 * should serve one build at a time. BuildSdp renders a processor and language prerequisite rule
 * and hands it to CreateSdp. CreateSdp fills the package from an EXE, MSI or MSP file, using the
 * first file of a CAB when given one. It then adds the applicability rules built by
 * TestableDetails and wraps the result in an SdpWriter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.UpdateServices.Administration;
using Welrotec.SVM.Patch.Daemon.Serialization;

namespace Welrotec.SVM.Patch.Daemon.SPS {
	/// <summary>
	/// Creates a software distribution package from an installer file.
	/// </summary>
	class SdpCreator {
		private readonly IServiceProvider _services;

		public SdpCreator(IServiceProvider services) {
			_services = services;
		}

		public IFileCacheEntry BuildSdp(IFileCacheEntry packageFile, TaskResponse task, PublishPackageTaskData config) {
			// TryParse leaves the field null when the string is null or unparsable, and the rule
			// builders below throw on that for non-MSI files.
			if (config.PatchedVersion == null) {
				Version.TryParse(config.PatchedVersionString, out config.PatchedVersion);
			}
			if (config.MinInstalledVersion == null) {
				Version.TryParse(config.MinInstalledVersionString, out config.MinInstalledVersion);
			}
			// Meta must be set here, because GetPackageDescription, evaluated in the CreateSdp
			// arguments, already reads it.
			Meta = new SpsMetadata(packageFile, config);

			string productName = config.ProductName;
			string vendorName = config.VendorName ?? "Galmevik";
			// UseCustomNaming is nullable, so null counts as false. Custom packages keep their own
			// names.
			if (config.UseCustomNaming == true && Meta.Config.SpsPackageType != SpsPackageType.Custom) {
				vendorName = "Galmevik";
				productName = "Welrotec Packages";
			}

			// The result is an And of a processor Or and an optional language Or. For only64, the
			// Or holds a single amd64 child and renders as that child alone. If no branch matches,
			// the Or stays empty and renders as nothing.
			var systemRule = new AndRule();
			var systemFilter = systemRule.Add(new OrRule());
			if (config.PackageSystem == SpsPackageArchitecture.unknown || config.PackageSystem == SpsPackageArchitecture.both32and64) { 
				systemFilter.Add(new ProcessorRule { Architecture = ProcessorArchitecture.x86 });
			}
			if (config.PackageSystem == SpsPackageArchitecture.only64 || config.PackageSystem == SpsPackageArchitecture.unknown || config.PackageSystem == SpsPackageArchitecture.both32and64) { 
				systemFilter.Add(new ProcessorRule { Architecture = ProcessorArchitecture.amd64 });
			}
			if (config.PackageOnlyLangs?.Count > 0) {
				var languageFilter = systemRule.Add(new OrRule());
				// For example, the languages 1033 and 1031 give "OSLanguage='1033' OR
				// OSLanguage='1031'".
				var languageRules = string.Join(" OR ", config.PackageOnlyLangs.Select(l => string.Format("OSLanguage='{0}'", l)));
				languageFilter.Add(new WmiRule("Root\\CIMv2", $"SELECT * FROM Win32_OperatingSystem WHERE ({languageRules})"));
			}
			// The rendered string becomes the package-level IsInstallable rule in CreateSdp.
			var systemRules = systemRule.ToString();

			var packageCache = _services.GetService<IFileCache>();
			// The three return codes are marked as successful with reboot required, and CreateSdp
			// attaches them only to EXE installables.
			SdpWriter writer = CreateSdp(
				task.TaskId,
				config.PackageGuid,
				config.PackageName,
				GetPackageDescription(task.TaskId),
				vendorName,
				productName,
				PackageUpdateClassification.CriticalUpdates,
				PackageType.Update,
				config.PackageRef,
				new[] {
					new ReturnCode { ReturnCodeValue = 1641, IsRebootRequired = true, InstallationResult = InstallationResult.Succeeded },
					new ReturnCode { ReturnCodeValue = 3010, IsRebootRequired = true, InstallationResult = InstallationResult.Succeeded },
					new ReturnCode { ReturnCodeValue = 3011, IsRebootRequired = true, InstallationResult = InstallationResult.Succeeded }
				},
				systemRules
			);

			// The output file is named after the package GUID and replaces any existing cache
			// entry with that name.
			var fileAllocateOptions = new FileCacheOptions(task.TaskId, null,
				config.PackageGuid + ".sdp",
				CacheConflict.Replace,
				3,
				0.5);
			// The writer saves straight to the local path of the new cache entry inside the
			// allocation callback.
			return packageCache.AllocateFile(fileAllocateOptions, e => writer.Save(e.LocalPath));
		}

		protected virtual SdpWriter CreateSdp(string taskId, Guid packageId, string title, string description, string vendorName, string productName, PackageUpdateClassification classification, PackageType packageType, string securityBulletin, ReturnCode[] returnCodes, string isInstallable) {
			var sdp = new SoftwareDistributionPackage();
			var log = DaemonLogger.Log;

			sdp.PackageId = packageId;
			sdp.Title = title;
			sdp.Description = description;
			sdp.VendorName = vendorName;
			sdp.ProductNames.Add(productName);
			sdp.PackageUpdateClassification = classification;
			sdp.PackageType = packageType;
			sdp.SecurityBulletinId = securityBulletin;

			var packageCache = _services.GetService<IFileCache>();
			var packageFile = Meta.File;
			// The extension is lowercased, so the exact comparisons below match names such as
			// ".MSI".
			string extension = Path.GetExtension(Meta.File.OriginalName).ToLowerInvariant();
			log.Trace("Populate SDP from " + extension + ": " + Path.GetFileName(Meta.File.OriginalName));
			// Only the first file in a CAB is used. It is unpacked into the cache under
			// "Unpacked", and its extension then picks the population method.
			if (extension == ".cab") {
				var cab = new Microsoft.Deployment.Compression.Cab.CabInfo(Meta.File.LocalPath);
				var cabFiles = cab.GetFiles();
				if (cabFiles.Count < 1) {
					throw new WorkExecutionException("Empty cabs not supported.");
				}

				extension = Path.GetExtension(cabFiles[0].Name).ToLowerInvariant();
				var fileAllocateOptions = new FileCacheOptions(taskId, packageId, cabFiles[0].Name, CacheConflict.Exception, 3, 0.5, "Unpacked");
				packageFile = packageCache.AllocateFile(fileAllocateOptions, e => cab.UnpackFile(cabFiles[0].Name, e.LocalPath));
				log.Trace("Get metadata from temporary " + extension + ": " + cabFiles[0].Name);
			}

			// The finally block deletes the unpacked temporary file even when population throws,
			// while the original package file stays in the cache.
			try {
				if (extension == ".exe") {
					sdp.PopulatePackageFromExe(packageFile.LocalPath);
				}
				else if (extension == ".msi") {
					sdp.PopulatePackageFromWindowsInstaller(packageFile.LocalPath);
				}
				else if (extension == ".msp") {
					sdp.PopulatePackageFromWindowsInstallerPatch(packageFile.LocalPath);
				}
				else {
					throw new WorkExecutionException("File type " + extension + " not supported for update packages.");
				}
			} finally {
				if (! ReferenceEquals(packageFile, Meta.File)) {
					packageCache.Remove(packageFile);
				}
			}

			// Each installable from an EXE is cast to CommandLineItem and receives the same
			// ReturnCode objects.
			if (extension == ".exe") {
				foreach (var installable in sdp.InstallableItems) {
					var executable = (CommandLineItem) installable;
					foreach (var rc in returnCodes) {
						executable.ReturnCodes.Add(rc);
					}
				}
			}
			sdp.IsInstallable = isInstallable;
			CreateRules(sdp);

			return new SdpWriter(sdp);
		}

		/// <summary>
		/// Holds the package file and config for one build. CreationDate is taken in UTC at
		/// construction and later written into the description.
		/// </summary>
		private class SpsMetadata {
			public readonly IFileCacheEntry File;
			public readonly PublishPackageTaskData Config;
			public readonly DateTimeOffset CreationDate;

			public SpsMetadata(IFileCacheEntry packageFile, PublishPackageTaskData config) {
				File = packageFile;
				Config = config;
				CreationDate = DateTimeOffset.UtcNow;
			}

			public Version SecureVersionForUninstall() {
				if (Config.SpsPackageType == SpsPackageType.Unknown ||
				    Config.SpsPackageType == SpsPackageType.AgentDeployment) {
					return Config.PatchedVersion;
				}
				if (Config.PatchedVersion == null) {
					return null;
				}
				return new Version(Config.PatchedVersion.Major, 99999, 99999, 99999);
			}
		}

		private SpsMetadata Meta;

		/// <summary>
		/// Builds a description of lines joined by CRLF: a title line, a maker line, then
		/// "csi_name:value" tags. A missing assembly attribute leaves an empty gap in the maker
		/// line.
		/// </summary>
		private string GetPackageDescription(string taskId) {
			var asm = GetType().Assembly;
			string asmVendor = asm.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
			string asmVersion = asm.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;

			var descriptionParts = new List<string>();
			descriptionParts.Add(Meta.Config.PackageDescription ?? Path.GetFileNameWithoutExtension(Meta.File.OriginalName));
			descriptionParts.Add("Made by " + asmVendor + " " + asmVersion);
			descriptionParts.Add(Meta.Config.ProductId != null ? "csi_product_id:" + Meta.Config.ProductId : "No product id- Custom Package");
			if (! string.IsNullOrEmpty(Meta.Config.WizardId)) {
				descriptionParts.Add("csi_wizard_id:" + Meta.Config.WizardId);
			}
			if (Meta.Config.PatchedVersionString != null) {
				descriptionParts.Add("csi_version:" + Meta.Config.PatchedVersionString);
			}
			if (! string.IsNullOrEmpty(Meta.Config.VendorPatchModuleId)) {
				descriptionParts.Add("csi_vpm_id:" + Meta.Config.VendorPatchModuleId);
			}
			if (!string.IsNullOrEmpty(Meta.Config.TemplateId)) {
				descriptionParts.Add("csi_template_id:" + Meta.Config.TemplateId);
			}
			if (!string.IsNullOrEmpty(Meta.Config.PackageSha1Hash)) {
				descriptionParts.Add("csi_package_sha1_hash:" + Meta.Config.PackageSha1Hash);
			}
			if (!string.IsNullOrEmpty(taskId)) {
				descriptionParts.Add("csi_task_id:" + taskId);
			}
			descriptionParts.Add("csi_arch:" + Meta.Config.Architecture);
			descriptionParts.Add("csi_package_guid:" + Meta.Config.PackageGuid.ToString("D"));
			// The date is written in 24-hour form from the UTC CreationDate.
			descriptionParts.Add("csi_creation_date:" + Meta.CreationDate.ToString("yyyy-MM-dd HH:mm:ss"));
			
			return string.Join("\r\n", descriptionParts);
		}
		
		/// <summary>
		/// Only the first installable item gets rules and arguments.
		/// </summary>
		private void CreateRules(SoftwareDistributionPackage sdp) {
			// default, if not already set.
			if (Meta.Config.SpecialHandlerIds == null)
				Meta.Config.SpecialHandlerIds = new List<SpecialHandler>();

			var installable = sdp.InstallableItems[0];
			var execInstallable = installable as CommandLineItem;

			// Installable rule. Tell whether our patch can be installed or not.
			if (Meta.Config.IsAlwaysInstallable == false)
				installable.IsInstallableApplicabilityRule = CreateInstallableRule().ToString();

			// Installed rule. Tell whether our patch is installed or not.
			installable.IsInstalledApplicabilityRule = CreateInstalledRule().ToString();

			// Superseded rule. Tell by whom our patch is superseded, if at all.
			if (Meta.Config.SpsPackageType != SpsPackageType.Custom || Meta.Config.ProductId != null)
				installable.IsSupersededApplicabilityRule = CreateSupersededRule().ToString();

			// Apply install configs to instllables
			if (execInstallable != null) {
				// Given PackageArguments are used verbatim. Otherwise the installer writes a debug
				// log under %SystemRoot% named after the package id.
				execInstallable.Arguments = Meta.Config.PackageArguments ?? string.Format("/debuglog\"%SystemRoot%\\GalmevikPackage-{0}.log\"", sdp.PackageId);
			}
			else if (installable is WindowsInstallerItem && ! string.IsNullOrWhiteSpace(Meta.Config.PackageArguments)) {
				((WindowsInstallerItem) installable).InstallCommandLine = ConvertMsiExecToPropertyCommandLine(Meta.Config.PackageArguments);
			}
			else if (installable is WindowsInstallerPatchItem && ! string.IsNullOrWhiteSpace(Meta.Config.PackageArguments)) {
				((WindowsInstallerPatchItem) installable).InstallCommandLine = ConvertMsiExecToPropertyCommandLine(Meta.Config.PackageArguments);
			}

			if (Meta.Config.SpecialHandlerIds.Contains(SpecialHandler.SimplifyLanguages)) {
				// Exactly one fixed language list string is swapped for a single value, and any
				// other metadata is left unchanged.
				installable.ApplicabilityMetadata = installable.ApplicabilityMetadata?.Replace("0,1033,2052,1028,1030,1043,1035,1036,1031,1040,1041,1042,1044,1046,1034,1053", "1053");
			}

			// Marks the first return code in the list, whichever that is, as needing a reboot.
			if (Meta.Config.SpecialHandlerIds.Contains(SpecialHandler.RebootRequired) && execInstallable != null) {
				var returnCodes = execInstallable?.ReturnCodes;
				if (returnCodes.Count > 0) {
					returnCodes[0].IsRebootRequired = true;
				}
			}
		}

		/// <summary>
		/// The <installable> rule tells Windows Update whether this 
		/// SDP's package can be installed, based on the conditions.
		/// </summary>
		/// <returns>The installable rule from which to generate XML.</returns>
		private Rule CreateInstallableRule() {
			// MSI and MSP files carry their own Windows Installer checks, so the path and version
			// checks below apply only to other file types.
			string installableExt = Path.GetExtension(Meta.File.OriginalName).ToLowerInvariant();

			if (installableExt != ".msi" && installableExt != ".msp") {
				// Required for EXE/ZIP/custom updates.
				if ((Meta.Config.PackagePaths?.Count ?? 0) == 0) {
					throw new SdpException("Cannot create installable rule: no path available");
				}
				if (Meta.Config.PatchedVersion == null) {
					throw new SdpException("Cannot create installable rule: no version information available");
				}
				if (Meta.Config.MinInstalledVersion == null) {
					throw new SdpException("Cannot create installable rule: no minimum version information available");
				}
			}

			return TestableDetails.CreateInstallableRule(
				installableExt, Meta.Config.PackageName, Meta.Config.PackagePaths,
				Meta.SecureVersionForUninstall(), Meta.Config.MinInstalledVersion);
		}

		/// <summary>
		/// The <installed> rule tells Windows Update whether this 
		/// SDP's package is installed, based on the conditions.
		/// </summary>
		/// <returns>The installed rule from which to generate XML.</returns>
		private Rule CreateInstalledRule() {
			string installableExt = Path.GetExtension(Meta.File.OriginalName).ToLowerInvariant();

			// A missing version is allowed only for Custom packages that have no product id.
			if (installableExt != ".msp" && installableExt != ".msi" && Meta.Config.PatchedVersion == null) {
				if (Meta.Config.SpsPackageType != SpsPackageType.Custom || Meta.Config.ProductId != null)
					throw new SdpException("Cannot create installed rule: no version information available");
			}

			return TestableDetails.CreateInstalledRule(
				installableExt, Meta.Config.PackageName, Meta.Config.PackagePaths,
				Meta.SecureVersionForUninstall());
		}

		/// <summary>
		/// The <superseded> rule tells Windows Update whether this 
		/// SDP's package is superseded by any other patches, based on the conditions.
		/// </summary>
		/// <returns>The superseded rule from which to generate XML.</returns>
		private Rule CreateSupersededRule() {
			string installableExt = Path.GetExtension(Meta.File.OriginalName).ToLowerInvariant();

			if (installableExt != ".msp" && installableExt != ".msi") {
				if (Meta.Config.PatchedVersion == null) {
					throw new SdpException("Cannot create superseded rule: no version information available");
				}
				if ((Meta.Config.PackagePaths?.Count ?? 0) == 0) {
					throw new SdpException("Cannot create superseded rule: no paths available");
				}
			}

			return TestableDetails.CreateSupersededRule(
				installableExt, Meta.Config.PackageName, Meta.Config.PackagePaths,
				Meta.SecureVersionForUninstall());
		}

		/// <summary>
		/// Removes the msiexec UI and log switches, including a log switch's file argument, and
		/// maps the restart switches to MSI properties. For example, "/qn /l*v log.txt /norestart
		/// FOO=1" becomes "REBOOT=ReallySuppress FOO=1".
		/// </summary>
		internal static string ConvertMsiExecToPropertyCommandLine(string arguments) {
			Regex regex = new Regex("/(?:q[nrfb][-+!]*|quiet|passive|(?:log|l[iwearucmopvx+!*]+)\\s+(?:\"[^\"]+\"|\\S+))\\s*");
			return regex.Replace(arguments, "")
				.Replace("/norestart", "REBOOT=ReallySuppress")
				.Replace("/forcerestart", "REBOOT=Force")
				.Replace("/promptrestart", "REBOOTPROMPT=\"\"");
		}
	}
}
