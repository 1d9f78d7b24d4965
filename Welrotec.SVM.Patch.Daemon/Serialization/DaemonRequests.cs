/*
 * Defines the JSON payloads for the daemon's task inputs: approving, deleting, checking the status
 * of, signing and publishing packages, and deploying an agent. Each class is a plain field holder
 * whose snake_case keys come from JsonProperty. Only the converters and the initialized members
 * carry any behavior. Server-scoped tasks name the server by server_id with an optional
 * server_name. Package IDs are GUIDs in every class except PackageStatusTaskData, which keeps the
 * ID as a string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Welrotec.SVM.Patch.Daemon.Serialization
{
    /// <summary>
    /// When written, a revision of 0 and a null TargetGroups are left out. When read, missing keys
    /// leave them at 0 and null.
    /// </summary>
    [DebuggerDisplay("{PackageId},{PackageRevision} on {ServerName}")]
    public class PackageApprovalTaskData
    {
        [JsonProperty("server_id")]
        public string ServerId;

        [JsonProperty("server_name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ServerName;

        [JsonProperty("package_id")]
        public Guid PackageId;

        [JsonProperty("package_revision", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int PackageRevision;

        [JsonProperty("target_groups", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public IEnumerable<string> TargetGroups;
    }

    [DebuggerDisplay("{PackageId} on {ServerName}")]
    public class DeletePackageTaskData
    {
        [JsonProperty("server_id")]
        public string ServerId;

        [JsonProperty("server_name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ServerName;

        [JsonProperty("package_id")]
        public Guid PackageId;
    }

    [DebuggerDisplay("{PackageId},{PackageRevision} on {ServerName}")]
    public class PackageStatusTaskData
    {
        [JsonProperty("server_id")]
        public string ServerId;

        [JsonProperty("server_name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ServerName;

        /// <summary>
        /// Kept as a string, unlike the Guid package IDs of the other task classes, so the text is
        /// taken as is without GUID parsing.
        /// </summary>
        [JsonProperty("package_id")]
        public string PackageId;

        [JsonProperty("package_revision", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int PackageRevision;
    }

    public class SignPackageTaskData
    {
        [JsonProperty("url")]
        public Uri PackageUri;

        [JsonProperty("file_name")]
        public string PackageFilename;

        [JsonProperty("hash")]
        public string PackageHash;

        [JsonProperty("package_id")]
        public Guid PackageGuid;

        [JsonProperty("publish_type")]
        public SpsPackageType SpsPackageType;

        /// <summary>
        /// SpsScript is a value type, so the nullable form lets the key hold null. Null is written
        /// as null, not omitted.
        /// </summary>
        [JsonProperty("sps_script")]
        public SpsScript? SpsScript;

        /// <summary>
        /// Starts as an empty list so callers can add to it without a null check. With
        /// NullValueHandling.Ignore, a JSON null is skipped and the empty list stays in place.
        /// </summary>
        [JsonProperty("additional_packages", NullValueHandling = NullValueHandling.Ignore)]
        public IList<AdditionalPackage> AdditionalPackages { get; set; } = new List<AdditionalPackage>();
    }

    public class PublishPackageTaskData
    {
        [JsonProperty("server_id")]
        public string ServerId;

        [JsonProperty("server_name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ServerName;

        [JsonProperty("url")]
        public Uri PackageUri;

        [JsonProperty("filename")]
        public string PackageFilename;

        [JsonProperty("sha1")]
        public string PackageSha1Hash;

        [JsonProperty("md5")]
        public string PackageMd5Hash;

        [JsonProperty("local_path")]
        public string PackageLocalPath;

        [JsonProperty("package_name")]
        public string PackageName;

        [JsonProperty("package_description")]
        public string PackageDescription;

        [JsonProperty("package_arguments")]
        public string PackageArguments;

        /// <summary>
        /// Left out when null. A JSON null also leaves it unset.
        /// </summary>
        [JsonProperty("uninstall_string", NullValueHandling = NullValueHandling.Ignore)]
        public string UninstallCommandLine;

        [JsonProperty("package_ref")]
        public string PackageRef;

        [JsonProperty("package_files")]
        public List<string> PackageFiles;

        [JsonProperty("package_paths")]
        public List<SpsPackagePath> PackagePaths;

        /// <summary>
        /// Written and read as the enum member's name instead of its number.
        /// </summary>
        [JsonProperty("package_system")]
        [JsonConverter(typeof(StringEnumConverter))]
        public SpsPackageArchitecture PackageSystem;

        /// <summary>
        /// Left out of the JSON when null.
        /// </summary>
        [JsonProperty("special_handlers", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<SpecialHandler> SpecialHandlerIds;

        [JsonProperty("secunia_custom_naming")]
        public bool UseCustomNaming;

        [JsonProperty("package_only_langs")]
        public List<int> PackageOnlyLangs;

        [JsonProperty("always_installable")]
        public bool IsAlwaysInstallable;

        [JsonProperty("sps_script")]
        public SpsScript? SpsScript;

        [JsonProperty("product_id")]
        public string ProductId;

        [JsonProperty("package_id")]
        public Guid PackageGuid;

        [JsonProperty("vpm_id")]
        public string VendorPatchModuleId;

        [JsonProperty("template_id")]
        public string TemplateId;

        [JsonProperty("wizard_id")]
        public string WizardId;

        [JsonProperty("product_code")]
        public string ProductCode;

        [JsonProperty("upgrade_code")]
        public string UpgradeCode;

        [JsonProperty("product_name")]
        public string ProductName;

        [JsonProperty("base_product_name")]
        public string BaseProductName;

        [JsonProperty("vendor_name")]
        public string VendorName;

        [JsonProperty("architecture")]
        public string Architecture;

        [JsonProperty("patched_version")]
        public string PatchedVersionString;

        /// <summary>
        /// Through EmptyVersionConverter, an empty string reads as a null Version and a null
        /// Version writes as an empty string. The plain string field above is serialized separately
        /// under its own key.
        /// </summary>
        [JsonProperty("special_version")]
        [JsonConverter(typeof(EmptyVersionConverter))]
        public Version PatchedVersion;

        [JsonProperty("minimum_version")]
        public string MinInstalledVersionString;

        [JsonProperty("special_minimum_version")]
        [JsonConverter(typeof(EmptyVersionConverter))]
        public Version MinInstalledVersion;

        [JsonProperty("criticality")]
        public int Criticality;

        [JsonProperty("publish_type")]
        public SpsPackageType SpsPackageType;

        [JsonProperty("additional_packages", NullValueHandling = NullValueHandling.Ignore)]
        public IList<AdditionalPackage> AdditionalPackages { get; set; } = new List<AdditionalPackage>();

        /// <summary>
        /// Newtonsoft sets only the keys present in the JSON, so a payload without primary_language
        /// keeps 0x409. The value is always written.
        /// </summary>
        [JsonProperty("primary_language")]
        public int PrimaryLanguage = 0x409; // English
    }

    public class DeployAgentTaskData
    {
        [JsonProperty("url")]
        public Uri AgentUri;

        [JsonProperty("local_path")]
        public string AgentLocalPath;

        [JsonProperty("version")]
        [JsonConverter(typeof(VersionConverter))]
        public Version AgentVersion;

        [JsonProperty("file_name")]
        public string Filename;

        [JsonProperty("groups")]
        public IEnumerable<DeploymentGroup> Groups;
    }
}
