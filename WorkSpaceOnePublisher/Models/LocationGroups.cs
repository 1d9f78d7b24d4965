/*
 * Newtonsoft.Json models for a paged location-group listing: page counters plus a list of groups,
 * each with text fields and a nested numeric Id.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WorkSpaceOnePublisher.Models
{
    public class LocationGroupsRoot
    {
        [JsonProperty("Page")]
        public int Page;

        [JsonProperty("PageSize")]
        public int PageSize;

        [JsonProperty("Total")]
        public int Total;

        /// <summary>
        /// The list starts empty, and NullValueHandling.Ignore skips a JSON null, so a missing or
        /// null LocationGroups value leaves an empty list rather than null.
        /// </summary>
        [JsonProperty("LocationGroups", NullValueHandling = NullValueHandling.Ignore)]
        public IList<LocationGroup> LocationGroups { get; set; } = new List<LocationGroup>();
    }

    public class LocationGroup
    {
        [JsonProperty("Name")]
        public string Name;

        [JsonProperty("GroupId")]
        public string GroupId;

        [JsonProperty("LocationGroupType")]
        public string LocationGroupType;

        [JsonProperty("Country")]
        public string Country;

        [JsonProperty("Locate")]
        public string Locate;

        [JsonProperty("CreatedOn")]
        public string CreatedOn;

        [JsonProperty("Users")]
        public string Users;

        [JsonProperty("Admins")]
        public string Admins;

        [JsonProperty("Devices")]
        public string Devices;

        /// <summary>
        /// Id arrives as an object, for example {"Value": 5}, not as a bare number.
        /// </summary>
        [JsonProperty("Id")]
        public LocationGroupId Id;
    }

    public class LocationGroupId
    {
        [JsonProperty("Value")]
        public int Value;
    }
}
