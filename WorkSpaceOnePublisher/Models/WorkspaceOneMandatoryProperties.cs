/*
 * JSON fields that every package description must carry; HasValidData rejects the package if any
 * of these seven strings is null or empty.
 */
using Newtonsoft.Json;

namespace WorkSpaceOnePublisher.Models
{
    internal class WorkSpaceOneMandatoryProperties
    {
        /// <summary>
        /// The JSON key ends in "ID" while the property ends in "Id"; the attribute keeps them
        /// mapped.
        /// </summary>
        [JsonProperty("ApplicationUniqueID")]
        public string ApplicationUniqueId
        {
            get;
            set;
        }

        [JsonProperty("ImportSource")]
        public string ImportSource
        {
            get;
            set;
        }

        [JsonProperty("DeviceType")]
        public string DeviceType
        {
            get;
            set;
        }

        [JsonProperty("ApplicationName")]
        public string ApplicationName
        {
            get;
            set;
        }

        [JsonProperty("BuildVersion")]
        public string BuildVersion
        {
            get;
            set;
        }


        [JsonProperty("PushMode")]
        public string PushMode
        {
            get;
            set;
        }

        [JsonProperty("SupportedProcessorArchitecture")]
        public string SupportedProcessorArchitecture
        {
            get;
            set;
        }
    }
}
