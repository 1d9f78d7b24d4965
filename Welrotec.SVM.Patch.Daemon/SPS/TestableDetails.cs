/*
 * Builds the installable, installed and superseded applicability rule trees as static functions.
 * Each package path becomes a plain file rule, one rule per CSIDL folder, or a registry-based
 * rule. The installable tree requires a version at or above the minimum and below the patched
 * version. The superseded tree matches any version above the patched one. MSI and MSP files
 * combine these with the matching Windows Installer rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welrotec.SVM.Patch.Daemon.Serialization;

namespace Welrotec.SVM.Patch.Daemon.SPS {
	/// <summary>
	/// Various SDP fields live as static functions for easier testing
	/// </summary>
	internal static class TestableDetails {
		internal static Rule CreateInstallableRule(string extension, string packageName, IEnumerable<SpsPackagePath> packagePaths, Version patchedVersion, Version minVersion) {
			var pathRules = new OrRule();
			foreach (var path in packagePaths ?? Enumerable.Empty<SpsPackagePath>()) {
				// Each path needs file data or a registry key, and Registry must be non-null
				// because its Key is read here.
				if (string.IsNullOrEmpty(path.PathData) && string.IsNullOrEmpty(path.Registry.Key)) {
					throw new SdpException("Cannot create installable rule: invalid path");
				}

				// See if we need a path rule- exclude Registry if CSIDL is available.
				bool hasCsidlStart = path.PathCsidls != null && path.PathCsidls.Count > 0;
				// The registry form needs a non-blank key and a non-null value name.
				bool hasRegszStart = ! string.IsNullOrWhiteSpace(path.Registry.Key) && path.Registry.Value != null;

				if (! hasCsidlStart && ! hasRegszStart) {
					var pathRule = pathRules.Add(new AndRule());

					pathRule.Add(new FileVersionRule(path.PathData, Comparison.GreaterThanOrEqualTo, minVersion));
					pathRule.Add(new FileVersionRule(path.PathData, Comparison.LessThan, patchedVersion));
				}
				else {
					if (hasCsidlStart) {
						// Each CSIDL gets its own version-range And, and all are ORed, so a file
						// in any listed folder can match.
						foreach (int csidl in path.PathCsidls) {
							var pathRule = pathRules.Add(new AndRule());

							pathRule.Add(new FileVersionCsidlRule(path.PathData, Comparison.GreaterThanOrEqualTo, minVersion, csidl));
							pathRule.Add(new FileVersionCsidlRule(path.PathData, Comparison.LessThan, patchedVersion, csidl));
						}
					}

					if (hasRegszStart) {
						// The And is added only after both constructors succeed. If
						// SimplifyRegistryKey throws in the first one, no half-built rule ends up
						// in pathRules.
						var pathRule = new AndRule();
						try {
							// With PathData, the rule combines the registry value with the file
							// path. Without it, the registry string itself is compared as a
							// version.
							if (! string.IsNullOrEmpty(path.PathData)) {
								pathRule.Add(new FileVersionRegszRule(path.PathData, path.Registry.Key, path.Registry.Value, path.Registry.Key64, Comparison.GreaterThanOrEqualTo, minVersion));
								pathRule.Add(new FileVersionRegszRule(path.PathData, path.Registry.Key, path.Registry.Value, path.Registry.Key64, Comparison.LessThan, patchedVersion));
							}
							else {
								pathRule.Add(new RegSzToVersionRule(path.Registry.Key, path.Registry.Value, path.Registry.Key64, Comparison.GreaterThanOrEqualTo, minVersion));
								pathRule.Add(new RegSzToVersionRule(path.Registry.Key, path.Registry.Value, path.Registry.Key64, Comparison.LessThan, patchedVersion));
							}
							pathRules.Add(pathRule);
						}
						catch (NotSupportedException ex) {
							// Handled by skipping the rule.
							DaemonLogger.Log.UnsupportedRegszRule(packageName, path.Registry.Key, ex.Message);
						}
					}

					// Both forms are kept, and the overlap is only logged.
					if (hasCsidlStart && hasRegszStart) {
						DaemonLogger.Log.PathWithBothCsidlAndRegsz(packageName, path.PathData);
					}
				}
			}

			// An empty pathRules renders as nothing, so the result is an And wrapper around the
			// MSI rule alone.
			if (extension == ".msp") {
				var andRule = new AndRule();
				andRule.Add(new MsiPatchInstallableRule());
				andRule.Add(pathRules);
				return andRule;
			}
			else if (extension == ".msi") {
				var andRule = new AndRule();
				andRule.Add(new MsiApplicationInstallableRule());
				andRule.Add(pathRules);
				return andRule;
			}

			// For other extensions with no paths, the rule renders as an empty string.
			return pathRules;
		}

		/// <summary>
		/// The installed rule depends only on the extension, and the other parameters are not read.
		/// </summary>
		internal static Rule CreateInstalledRule(string extension, string packageName, IEnumerable<SpsPackagePath> packagePaths, Version patchedVersion) {
			if (extension == ".msp") {
				return new MsiPatchInstalledRule();
			}
			else if (extension == ".msi") {
				return new MsiApplicationInstalledRule();
			}
			return new InstalledOnceRule();
		}

		internal static Rule CreateSupersededRule(string extension, string packageName, IEnumerable<SpsPackagePath> packagePaths, Version patchedVersion) {
			// The package counts as superseded if Windows Installer reports it or if any path
			// holds a version above patchedVersion.
			var supersededRule = new OrRule();
			if (extension == ".msp") {
				supersededRule.Add(new MsiPatchSupersededRule());
			}
			else if (extension == ".msi") {
				supersededRule.Add(new MsiApplicationSupersededRule());
			}

			foreach (var path in packagePaths ?? Enumerable.Empty<SpsPackagePath>()) {
				if (string.IsNullOrEmpty(path.PathData) && string.IsNullOrEmpty(path.Registry.Key)) {
					throw new SdpException("Cannot create superseded rule: invalid path");
				}

				bool hasCsidlStart = path.PathCsidls != null && path.PathCsidls.Count > 0;
				bool hasRegszStart = ! string.IsNullOrWhiteSpace(path.Registry.Key) && path.Registry.Value != null;
				if (! hasCsidlStart && ! hasRegszStart) {
					supersededRule.Add(new FileVersionRule(path.PathData, Comparison.GreaterThan, patchedVersion));
				}
				else {
					if (hasCsidlStart) {
						foreach (int csidl in path.PathCsidls) {
							supersededRule.Add(new FileVersionCsidlRule(path.PathData, Comparison.GreaterThan, patchedVersion, csidl));
						}
					}
					
					if (hasRegszStart) {
						try {
							// The cast gives both branches of the conditional the common type
							// Rule.
							supersededRule.Add(! string.IsNullOrEmpty(path.PathData)
								? new FileVersionRegszRule(path.PathData, path.Registry.Key, path.Registry.Value, path.Registry.Key64, Comparison.GreaterThan, patchedVersion)
								: (Rule) new RegSzToVersionRule(path.Registry.Key, path.Registry.Value, path.Registry.Key64, Comparison.GreaterThan, patchedVersion));
						}
						catch (NotSupportedException ex) {
							// Handled by skipping the rule.
							DaemonLogger.Log.UnsupportedRegszRule(packageName, path.Registry.Key, ex.Message);
						}
					}

					if (hasCsidlStart && hasRegszStart) {
						DaemonLogger.Log.PathWithBothCsidlAndRegsz(packageName, path.PathData);
					}
				}
			}

			return supersededRule;
		}
	}
}
