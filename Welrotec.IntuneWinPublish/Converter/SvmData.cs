/*
 * Maps the snake_case fields of an SVM task's data onto named properties through Newtonsoft
 * attributes. Collections have defaults, so a null or absent list or array comes out empty rather
 * than null. TaskId is not part of the JSON; the caller sets it after deserializing. The
 * custom-naming flag is kept as a "1"/"0" string behind a private bool property that Newtonsoft
 * reads and writes. IsSpsPackage is derived from VpmId.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using WorkSpaceOne.Models.SVM_Models;

namespace Welrotec.IntuneWinPublish.Converter
{
    // The "data" object of an SVM publish_package task, as SvmDataConverter reads it.
    public class SvmData
    {
        /// <summary>
        /// Skipped in both directions of serialization, so it stays unset until the caller copies
        /// in the task's id.
        /// </summary>
        [JsonIgnore]
        public string TaskId { get; set; }

        [JsonProperty("architecture")]
        public string Architecture { get; set; }

        [JsonProperty("package_name")]
        public string DisplayName { get; set; }

        [JsonProperty("filename")]
        public string ApplicationName { get; set; }

        [JsonProperty("package_arguments")]
        public string InstallCommandLine { get; set; }

        [JsonProperty("uninstall_string")]
        public string UninstallCommandLine { get; set; }

        [JsonProperty("vendor_name")]
        public string Publisher { get; set; }

        // "1" when the task asks for custom naming (the SVM sends it as a boolean or 0/1, as the daemon reads it).
        [JsonIgnore]
        public string GalmevikCustomNaming { get; set; } = string.Empty;

        /// <summary>
        /// Newtonsoft uses this private property because of its JsonProperty attribute. Setting
        /// true stores "1" and false stores "0", and reading compares with "1", so the default
        /// empty string reads as false. A JSON null is ignored and leaves the default.
        /// </summary>
        [JsonProperty("secunia_custom_naming", NullValueHandling = NullValueHandling.Ignore)]
        private bool CustomNaming { get => GalmevikCustomNaming == "1"; set => GalmevikCustomNaming = value ? "1" : "0"; }

        /// <summary>
        /// A JSON null is ignored, so the empty array stays in place instead of becoming null.
        /// </summary>
        [JsonProperty("special_handlers", NullValueHandling = NullValueHandling.Ignore)]
        public long[] DeviceRestart { get; set; } = new long[0];

        [JsonProperty("product_id")]
        public string ProductId { get; set; }

        [JsonProperty("wizard_id")]
        public string WizardId { get; set; }

        [JsonProperty("patched_version")]
        public string PatchedVersion { get; set; }

        [JsonProperty("special_version")]
        public string ApplicationVersion { get; set; }

        [JsonProperty("special_minimum_version")]
        public string MinInstalledVersion { get; set; }

        [JsonProperty("minimum_version")]
        public string MinimumVersion { get; set; }

        [JsonProperty("vpm_id")]
        public string VpmId { get; set; }

        [JsonProperty("template_id")]
        public string TemplateId { get; set; }

        [JsonProperty("sha1")]
        public string PackageSha1Hash { get; set; }

        [JsonProperty("package_id")]
        public Guid PackageGuid { get; set; }

        [JsonProperty("always_installable")]
        public bool AlwaysInstallable { get; set; }

        [JsonProperty("product_code")]
        public string ProductCode { get; set; }

        /// <summary>
        /// As with special_handlers, a JSON null leaves the empty list rather than null.
        /// </summary>
        [JsonProperty("package_paths", NullValueHandling = NullValueHandling.Ignore)]
        public IList<PackagePath> PackagePaths { get; set; } = new List<PackagePath>();

        /// <summary>
        /// True for both a null and an empty VpmId; any other value, even whitespace, gives false.
        /// </summary>
        public bool IsSpsPackage => string.IsNullOrEmpty(VpmId);
    }
}
