/*
 * JSON models for the package to publish and for the supported device models read during package
 * validation.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WorkSpaceOnePublisher.Models
{
    internal class DeviceModel
    {
        [JsonProperty("ModelId")]
        internal string ModelId { get; set; }

        [JsonProperty("ModelName")]
        internal string ModelName { get; set; }

    }

    public class PackageInformation
    {
        /// <summary>
        /// The extension of this path selects which publisher class is used.
        /// </summary>
        [JsonProperty("PackagePath")]
        public string PackagePath { get; set; }

        [JsonProperty("Transforms")]
        public string Transforms { get; set; } = null;
    }

    internal class SupportedModels
    {
        /// <summary>
        /// Model starts as an empty list, so JSON without a Model key still gives a usable list.
        /// </summary>
        private SupportedModels()
        {
            this.Model = new List<DeviceModel>();
        }

        [JsonProperty("Model")]
        internal List<DeviceModel> Model { get; set; }
    }
}
