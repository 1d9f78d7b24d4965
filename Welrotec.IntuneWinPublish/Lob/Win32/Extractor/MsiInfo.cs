/*
 * XML-serialization shape of the MSI details in the detection metadata, read through
 * ApplicationInfo.MsiFileInfo.
 */
using System.Xml.Serialization;

namespace Welrotec.IntuneWinPublish.Lob.Win32.Extractor
{
    [XmlType("MsiInfo")]
    public class MsiInfo
    {
        [XmlElement("MsiProductCode")]
        public string MsiProductCode { get; set; }
        [XmlElement("MsiProductVersion")]
        public string MsiProductVersion { get; set; }
        [XmlElement("MsiPackageCode")]
        public string MsiPackageCode { get; set; }
        [XmlElement("MsiUpgradeCode")]
        public string MsiUpgradeCode { get; set; }
        /// <summary>
        /// IntuneWin32MobileApp compares this to the exact string "User" to choose a per-user
        /// package type; any other value, including null, means per-machine.
        /// </summary>
        [XmlElement("MsiExecutionContext")]
        public string MsiExecutionContext { get; set; }
        /// <summary>
        /// Boolean elements must hold XmlSerializer's boolean text (true, false, 1 or 0); other
        /// text makes deserialization fail.
        /// </summary>
        [XmlElement("MsiRequiresLogon")]
        public bool MsiRequiresLogon { get; set; }
        [XmlElement("MsiRequiresReboot")]
        public bool MsiRequiresReboot { get; set; }
        [XmlElement("MsiIsMachineInstall")]
        public bool MsiIsMachineInstall { get; set; }
        [XmlElement("MsiIsUserInstall")]
        public bool MsiIsUserInstall { get; set; }
        [XmlElement("MsiIncludesServices")]
        public bool MsiIncludesServices { get; set; }
        [XmlElement("MsiIncludesODBCDataSource")]
        public bool MsiIncludesODBCDataSource { get; set; }
        [XmlElement("MsiContainsSystemRegistryKeys")]
        public bool MsiContainsSystemRegistryKeys { get; set; }
        [XmlElement("MsiContainsSystemFolders")]
        public bool MsiContainsSystemFolders { get; set; }
        [XmlElement("MsiPublisher")]
        public string MsiPublisher { get; set; }
    }
}
