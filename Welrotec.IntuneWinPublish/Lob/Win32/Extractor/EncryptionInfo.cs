/*
 * Holds the content encryption details read from the detection XML. Each property has an XML
 * element name for reading and a camel-case JSON name for writing, so the object
 * IntuneWinExtractor reads can be written back out as the fileEncryptionInfo JSON.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Welrotec.IntuneWinPublish.Lob.Win32.Extractor
{
    /// <summary>
    /// XmlType and the JsonObject title only name the type itself; the JSON property names come
    /// from each JsonProperty attribute.
    /// </summary>
    [XmlType("EncryptionInfo")]
    [JsonObject(Title = "fileEncryptionInfo")]
    public class EncryptionInfo
    {
        [XmlElement("EncryptionKey")]
        [JsonProperty("encryptionKey")]
        public string EncryptionKey { get; set; }
        [XmlElement("MacKey")]
        [JsonProperty("macKey")]
        public string MacKey { get; set; }
        [XmlElement("InitializationVector")]
        [JsonProperty("initializationVector")]
        public string InitializationVector { get; set; }
        [XmlElement("Mac")]
        [JsonProperty("mac")]
        public string Mac { get; set; }
        [XmlElement("ProfileIdentifier")]
        [JsonProperty("profileIdentifier")]
        public string ProfileIdentifier { get; set; }
        [XmlElement("FileDigest")]
        [JsonProperty("fileDigest")]
        public string FileDigest { get; set; }
        [XmlElement("FileDigestAlgorithm")]
        [JsonProperty("fileDigestAlgorithm")]
        public string FileDigestAlgorithm { get; set; }
    }
}
