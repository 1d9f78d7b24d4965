/*
 * Defines the JSON body for one application, with top-level identity, version and location fields
 * plus nested supported models, deployment options and file options. Keys keep the PascalCase
 * property names, and most strings are left out when null.
 */
using System.ComponentModel;
using Newtonsoft.Json;

namespace WorkSpaceOne.Models.WorkSpaceOne
{
  public class WorkSpaceOneAppData
  {
    [JsonProperty("ApplicationUniqueId", NullValueHandling = NullValueHandling.Ignore)]
    public string ApplicationUniqueId { get; set; }

    [JsonProperty("ApplicationSource")]
    public int ApplicationSource { get; set; }

    /// <summary>
    /// DefaultValue(-1) with DefaultValueHandling.Ignore means a Criticality of -1 is left out of
    /// the JSON while 0 is written. On read, a missing key leaves the int at 0, because Ignore does
    /// not fill in the declared default.
    /// </summary>
    [DefaultValue(-1)]
    [JsonProperty("Criticality", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int Criticality { get; set; }

    [JsonProperty("BundleId", NullValueHandling = NullValueHandling.Ignore)]
    public string BundleId { get; set; }

    [JsonProperty("ImportSource", NullValueHandling = NullValueHandling.Ignore)]
    public string ImportSource { get; set; }

    /// <summary>
    /// These two default to empty strings, so unlike the other string fields they are written as ""
    /// unless set to null.
    /// </summary>
    [JsonProperty("LocationGroupId", NullValueHandling = NullValueHandling.Ignore)]
    public string LocationGroupId { get; set; } = string.Empty;

    [JsonProperty("BlobId", NullValueHandling = NullValueHandling.Ignore)]
    public string BlobId { get; set; } = string.Empty;

    /// <summary>
    /// Always written, because a bool has no null to ignore.
    /// </summary>
    [JsonProperty("UploadViaLink")]
    public bool UploadViaLink { get; set; } = false;

    [JsonProperty("ActualFileVersion", NullValueHandling = NullValueHandling.Ignore)]
    public string ActualFileVersion { get; set; }

    [JsonProperty("DeviceType", NullValueHandling = NullValueHandling.Ignore)]
    public string DeviceType { get; set; }

    [JsonProperty("ApplicationName", NullValueHandling = NullValueHandling.Ignore)]
    public string ApplicationName { get; set; }

    [JsonProperty("BuildVersion", NullValueHandling = NullValueHandling.Ignore)]
    public string BuildVersion { get; set; }

    [JsonProperty("AppVersion", NullValueHandling = NullValueHandling.Ignore)]
    public string AppVersion { get; set; }

    [JsonProperty("PushMode", NullValueHandling = NullValueHandling.Ignore)]
    public string PushMode { get; set; }

    [JsonProperty("SupportedProcessorArchitecture", NullValueHandling = NullValueHandling.Ignore)]
    public string SupportedProcessorArchitecture { get; set; }

    /// <summary>
    /// The three nested objects have no NullValueHandling, so any that are unset are written as
    /// null.
    /// </summary>
    [JsonProperty("SupportedModels")]
    public SupportedModel SupportedModels { get; set; }

    [JsonProperty("DeploymentOptions")]
    public DeploymentOptions DeploymentOptions { get; set; }

    [JsonProperty("FilesOptions")]
    public FilesOptions FilesOptions { get; set; }
  }
}
