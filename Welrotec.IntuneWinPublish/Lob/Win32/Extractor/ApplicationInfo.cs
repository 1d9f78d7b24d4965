/*
 * XML-serialization shape of a package's detection metadata, mapping elements such as Name,
 * SetupFile, EncryptionInfo and MsiInfo onto properties; IntuneWinExtractor fills it with
 * XmlSerializer.
 */
using System.Xml.Serialization;

namespace Welrotec.IntuneWinPublish.Lob.Win32.Extractor
{
    public class ApplicationInfo
    {
        [XmlElement("Name")]
        public string DisplayName { get; set; }
        [XmlElement("UnencryptedContentSize")]
        public long UnencryptedContentSize { get; set; }
        [XmlElement("FileName")]
        public string FileName { get; set; }
        [XmlElement("SetupFile")]
        public string SetupFile { get; set; }
        [XmlElement("EncryptionInfo")]
        public EncryptionInfo FileEncryptionInfo { get; set; }
        [XmlElement("MsiInfo")]
        public MsiInfo MsiFileInfo { get; set; }
    }
}
