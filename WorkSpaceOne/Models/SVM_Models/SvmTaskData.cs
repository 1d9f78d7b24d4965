/*
 * Describes one package task read from JSON and derives from it the names, versions and bundle
 * identifier used later on. Raw fields map to snake_case keys. The computed properties prefer a
 * parsed Version over its string twin and prefer BaseProductName over ProductName.
 * SvmTaskDataUtility supplies package-type suffixes that apply only to the Uninstall type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using WorkSpaceOne.Helpers;

namespace WorkSpaceOne.Models.SVM_Models
{
  public class SvmTaskData
  {
    public SvmTaskData()
    {
      // The list starts non-null, so a payload without package_paths leaves it empty, and an
      // explicit null is skipped by NullValueHandling.Ignore.
      PackagePaths = new List<PackagePath>();
    }

    /// <summary>
    /// This property has no JsonProperty attribute, and JsonHelper.GetSvmTaskData overwrites it
    /// after deserialization.
    /// </summary>
    public string PackageFilePath { get; set; }

    [JsonProperty("product_name", NullValueHandling = NullValueHandling.Ignore)]
    public string ProductName { get; set; }

    [JsonProperty("base_product_name", NullValueHandling = NullValueHandling.Ignore)]
    public string BaseProductName { get; set; }

    [JsonProperty("package_id")]
    public string ApplicationUniqueId { get; set; }

    [JsonProperty("vpm_id")]
    public string VpmId { get; set; }

    [JsonProperty("product_code")]
    public string ProductCode { get; set; }

    [JsonProperty("upgrade_code")]
    public string UpgradeCode { get; set; }

    [JsonProperty("architecture", NullValueHandling = NullValueHandling.Ignore)]
    public string Architecture { get; set; }

    [JsonProperty("package_paths", NullValueHandling = NullValueHandling.Ignore)]
    public IList<PackagePath> PackagePaths { get; set; }

    [JsonProperty("minimum_version")]
    public string MinInstalledVersionString { get; set; }

    [JsonProperty("special_minimum_version")]
    [JsonConverter(typeof(EmptyVersionConverter))]
    public Version MinInstalledVersion { get; set; }

    /// <summary>
    /// PatchedVersion is a public field rather than a property; Json.NET still maps it, and
    /// ApplicationVersion reads it first.
    /// </summary>
    [JsonProperty("special_version")]
    [JsonConverter(typeof(EmptyVersionConverter))]
    public Version PatchedVersion;

    [JsonProperty("patched_version", NullValueHandling = NullValueHandling.Ignore)]
    public string PatchedVersionString { get; set; }

    [JsonProperty("package_arguments", NullValueHandling = NullValueHandling.Ignore)]
    public string InstallCommandArgs { get; set; }

    [JsonProperty("special_handlers", NullValueHandling = NullValueHandling.Ignore)]
    public long[] DeviceRestart { get; set; }

    [JsonProperty("criticality")]
    public int Criticality { get; set; }

    /// <summary>
    /// Defaults to 1033 when the JSON omits primary_language, and that value becomes a bundle id
    /// element.
    /// </summary>
    [JsonProperty("primary_language")]
    public int PrimaryLanguage { get; set; } = 1033;

    /// <summary>
    /// The default survives when uninstall_string is missing or null.
    /// </summary>
    [JsonProperty("uninstall_string", NullValueHandling = NullValueHandling.Ignore)]
    public string UninstallCommandLine { get; set; } = @"uninstall.exe /s";

    [JsonProperty("publish_type")]
    public SpsPackageType PackageType { get; set; }

    [JsonProperty("always_installable")]
    public bool IsAlwaysInstallable { get; set; }

    public bool IsVpmPackage => !string.IsNullOrEmpty(VpmId);

    /// <summary>
    /// Joins the non-empty parts with a space, so "Foo" of the Uninstall type gives "Foo
    /// (Uninstall)", and any other type gives just "Foo".
    /// </summary>
    public string ApplicationDisplayName => string.Join(" ",
      new List<string> { ApplicationName, PackageType.DisplayName() }.Where(s => !string.IsNullOrEmpty(s)));

    public string ApplicationName => string.IsNullOrEmpty(BaseProductName) ? ProductName : BaseProductName;

    public Version ApplicationVersion
    {
      get
      {
        if (PatchedVersion != null) return PatchedVersion;
        // Falls back to parsing PatchedVersionString; a null or unparsable string leaves the
        // version null.
        Version.TryParse(PatchedVersionString, out var version);

        return version;
      }
    }

    public Version MinimumVersion
    {
      get
      {
        if (MinInstalledVersion != null) return MinInstalledVersion;
        // Same fallback as ApplicationVersion, using minimum_version when special_minimum_version
        // was empty or absent.
        Version.TryParse(MinInstalledVersionString, out var version);

        return version;
      }
    }

    /// <summary>
    /// Empty elements are dropped, so an unknown architecture or a non-Uninstall type leaves no
    /// double dash.
    /// </summary>
    public string BundleId => string.Join("-", BundleIdElements.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>
    /// A VPM package with VpmId "123" gives welrotec-svm-vpm-123. Any other package combines the
    /// lowercased name, architecture, language and type, so an x64 package named Foo that is not
    /// Uninstall gives welrotec-svm-sps-foo-x64-1033. ApplicationName must be non-null here, or
    /// ToLower throws.
    /// </summary>
    private IList<string> BundleIdElements => IsVpmPackage
      ? new List<string> { "welrotec", "svm", "vpm", VpmId }
      : new List<string> { "welrotec", "svm", "sps", ApplicationName.ToLower(), WorkSpaceOneHelper.GetSupportedArchitecture(Architecture), PrimaryLanguage.ToString(), PackageType.BundleName() };

  }

  internal static class SvmTaskDataUtility
  {
    /// <summary>
    /// Returns "(Uninstall)" only for the Uninstall type and an empty string otherwise.
    /// </summary>
    internal static string DisplayName(this SpsPackageType spsPkgType)
    {
      return spsPkgType.Equals(SpsPackageType.Uninstall) ? $"({spsPkgType})" : "";
    }

    /// <summary>
    /// Returns "uninstall" for the Uninstall type and an empty string otherwise, which BundleId
    /// then omits.
    /// </summary>
    internal static string BundleName(this SpsPackageType spsPkgType)
    {
      return spsPkgType.Equals(SpsPackageType.Uninstall) ? $"{spsPkgType}".ToLower() : "";
    }
  }
}
