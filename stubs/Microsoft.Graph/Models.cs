// Stands in for the Microsoft Graph SDK 1.x-3.x model classes and enums that 001 and 006 use (Intune Win32 LOB apps,
// their rules, content files, categories, assignments; groups). JSON as Graph's REST API (v1.0) writes it: camelCase
// names, enums as camelCase strings, nulls left out, "@odata.type" on the types Graph needs it on, and read back into
// the derived type that "@odata.type" names.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Graph
{
    // Reads an object as the model class its "@odata.type" names ("#microsoft.graph.win32LobApp" → Win32LobApp).
    public class DerivedTypeConverter : JsonConverter
    {
        public override bool CanWrite => false;
        public override bool CanConvert(Type objectType) => true;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            var json = JObject.Load(reader);
            var type = objectType;
            var odataType = (string)json["@odata.type"];
            if (!string.IsNullOrEmpty(odataType))
            {
                var name = odataType.Substring(odataType.LastIndexOf('.') + 1);
                var derived = objectType.Assembly.GetType("Microsoft.Graph." + char.ToUpperInvariant(name[0]) + name.Substring(1));
                if (derived != null && objectType.IsAssignableFrom(derived))
                {
                    type = derived;
                }
            }
            var value = Activator.CreateInstance(type);
            serializer.Populate(json.CreateReader(), value);
            return value;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
    }

    /// <summary>
    /// These model classes carry only some of the SDK's properties and no AdditionalData
    /// extension-data dictionary, so a JSON property they lack is dropped when read, unlike the SDK
    /// models, which keep unknown properties in AdditionalData.
    /// </summary>
    [JsonConverter(typeof(DerivedTypeConverter))]
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Entity
    {
        public string Id { get; set; }

        [JsonProperty("@odata.type", Order = -2)]
        public string ODataType { get; set; }
    }

    public class MobileApp : Entity
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Publisher { get; set; }
        public bool? IsFeatured { get; set; }
        public string PrivacyInformationUrl { get; set; }
        public string InformationUrl { get; set; }
        public string Owner { get; set; }
        public string Developer { get; set; }
        public string Notes { get; set; }
    }

    public class MobileLobApp : MobileApp
    {
        public string CommittedContentVersion { get; set; }
        public string FileName { get; set; }
    }

    public class Win32LobApp : MobileLobApp
    {
        public Win32LobApp()
        {
            ODataType = "#microsoft.graph.win32LobApp";
        }

        public WindowsArchitecture? ApplicableArchitectures { get; set; }
        public string InstallCommandLine { get; set; }
        public string UninstallCommandLine { get; set; }
        public int? MinimumFreeDiskSpaceInMB { get; set; }
        public int? MinimumMemoryInMB { get; set; }
        public int? MinimumNumberOfProcessors { get; set; }
        public int? MinimumCpuSpeedInMHz { get; set; }
        public string MinimumSupportedWindowsRelease { get; set; }
        public string SetupFilePath { get; set; }
        public IEnumerable<Win32LobAppRule> Rules { get; set; }
        public Win32LobAppInstallExperience InstallExperience { get; set; }
        public IEnumerable<Win32LobAppReturnCode> ReturnCodes { get; set; }
        public Win32LobAppMsiInformation MsiInformation { get; set; }
    }

    [JsonConverter(typeof(DerivedTypeConverter))]
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Win32LobAppRule
    {
        [JsonProperty("@odata.type", Order = -2)]
        public string ODataType { get; set; }

        public Win32LobAppRuleType? RuleType { get; set; }
    }

    public class Win32LobAppPowerShellScriptRule : Win32LobAppRule
    {
        public Win32LobAppPowerShellScriptRule()
        {
            ODataType = "#microsoft.graph.win32LobAppPowerShellScriptRule";
        }

        public string ScriptContent { get; set; }
        public bool? EnforceSignatureCheck { get; set; }
        public bool? RunAs32Bit { get; set; }
        public Win32LobAppPowerShellScriptRuleOperationType? OperationType { get; set; }
        public Win32LobAppRuleOperator? Operator { get; set; }
    }

    public class Win32LobAppRegistryRule : Win32LobAppRule
    {
        public Win32LobAppRegistryRule()
        {
            ODataType = "#microsoft.graph.win32LobAppRegistryRule";
        }

        public string KeyPath { get; set; }
        public Win32LobAppRegistryRuleOperationType? OperationType { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Win32LobAppInstallExperience
    {
        public RunAsAccountType? RunAsAccount { get; set; }
        public Win32LobAppRestartBehavior? DeviceRestartBehavior { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Win32LobAppReturnCode
    {
        public int? ReturnCode { get; set; }
        public Win32LobAppReturnCodeType? Type { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Win32LobAppMsiInformation
    {
        public string ProductCode { get; set; }
        public string ProductVersion { get; set; }
        public string UpgradeCode { get; set; }
        public bool? RequiresReboot { get; set; }
        public Win32LobAppMsiPackageType? PackageType { get; set; }
        public string ProductName { get; set; }
        public string Publisher { get; set; }
    }

    public class MobileAppContentFile : Entity
    {
        public MobileAppContentFile()
        {
            ODataType = "#microsoft.graph.mobileAppContentFile";
        }

        public string Name { get; set; }
        public long? Size { get; set; }
        public long? SizeEncrypted { get; set; }
        public byte[] Manifest { get; set; }
        public string AzureStorageUri { get; set; }
        public MobileAppContentFileUploadState? UploadState { get; set; }
    }

    public class MobileAppCategory : Entity
    {
        public MobileAppCategory()
        {
            ODataType = "#microsoft.graph.mobileAppCategory";
        }

        public string DisplayName { get; set; }
    }

    public class MobileAppAssignment : Entity
    {
        public MobileAppAssignment()
        {
            ODataType = "#microsoft.graph.mobileAppAssignment";
        }

        public InstallIntent? Intent { get; set; }
        public DeviceAndAppManagementAssignmentTarget Target { get; set; }
        public MobileAppAssignmentSettings Settings { get; set; }
    }

    [JsonConverter(typeof(DerivedTypeConverter))]
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class DeviceAndAppManagementAssignmentTarget
    {
        [JsonProperty("@odata.type", Order = -2)]
        public string ODataType { get; set; }
    }

    public class GroupAssignmentTarget : DeviceAndAppManagementAssignmentTarget
    {
        public GroupAssignmentTarget()
        {
            ODataType = "#microsoft.graph.groupAssignmentTarget";
        }

        public string GroupId { get; set; }
    }

    [JsonConverter(typeof(DerivedTypeConverter))]
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class MobileAppAssignmentSettings
    {
        [JsonProperty("@odata.type", Order = -2)]
        public string ODataType { get; set; }
    }

    public class Win32LobAppAssignmentSettings : MobileAppAssignmentSettings
    {
        public Win32LobAppAssignmentSettings()
        {
            ODataType = "#microsoft.graph.win32LobAppAssignmentSettings";
        }

        public Win32LobAppNotification? Notifications { get; set; }
    }

    public class Group : Entity
    {
        public Group()
        {
            ODataType = "#microsoft.graph.group";
        }

        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Only none, x86 and x64 are listed; the SDK's enum also has arm and neutral, and reading a
    /// name missing here makes StringEnumConverter throw JsonSerializationException.
    /// </summary>
    [Flags]
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum WindowsArchitecture { None = 0, X86 = 1, X64 = 2 }

    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum RunAsAccountType { System = 0, User = 1 }

    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum Win32LobAppRestartBehavior { BasedOnReturnCode = 0, Allow = 1, Suppress = 2, Force = 3 }

    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum Win32LobAppReturnCodeType { Failed = 0, Success = 1, SoftReboot = 2, HardReboot = 3, Retry = 4 }

    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum Win32LobAppRuleType { Detection = 0, Requirement = 1 }

    /// <summary>
    /// Only NotConfigured is listed, while the SDK's enum also has equal, notEqual, greaterThan,
    /// greaterThanOrEqual, lessThan and lessThanOrEqual; reading any of those here throws
    /// JsonSerializationException.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum Win32LobAppRuleOperator { NotConfigured = 0 }

    /// <summary>
    /// The SDK's enum also has string, dateTime, integer, float, version and boolean, which this
    /// stub cannot read or write.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum Win32LobAppPowerShellScriptRuleOperationType { NotConfigured = 0 }

    /// <summary>
    /// The SDK's enum also has string, integer and version, which this stub cannot read or write.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum Win32LobAppRegistryRuleOperationType { NotConfigured = 0, Exists = 1, DoesNotExist = 2 }

    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum Win32LobAppMsiPackageType { PerMachine = 0, PerUser = 1 }

    /// <summary>
    /// The SDK's enum also has uninstall and availableWithoutEnrollment, so assignments with those
    /// intents cannot be read here.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum InstallIntent { Available = 0, Required = 1 }

    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum Win32LobAppNotification { ShowAll = 0, ShowReboot = 1, HideAll = 2 }

    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum MobileAppContentFileUploadState
    {
        Success = 0,
        TransientError = 1,
        Error = 2,
        Unknown = 3,
        AzureStorageUriRequestSuccess = 100,
        AzureStorageUriRequestPending = 101,
        AzureStorageUriRequestFailed = 102,
        AzureStorageUriRequestTimedOut = 103,
        CommitFileSuccess = 400,
        CommitFilePending = 401,
        CommitFileFailed = 402,
        CommitFileTimedOut = 403
    }
}
