// Stand-in for the WSUS administration API's software distribution package (SDP) classes. Save writes the package as XML
// (the stand-in's own schema, through XmlSerializer: every property the daemon sets, the installable items with their
// kind, rules, arguments and return codes); new SoftwareDistributionPackage(file) reads such a file back. As with any
// XML, line breaks inside the texts come back as "\n". PopulatePackageFrom* make the installable item for the file.
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Microsoft.UpdateServices.Administration
{
    public class SoftwareDistributionPackage
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(SoftwareDistributionPackage));

        public SoftwareDistributionPackage()
        {
        }

        public SoftwareDistributionPackage(string sdpFile)
        {
            SoftwareDistributionPackage read;
            using (var reader = XmlReader.Create(sdpFile))
            {
                read = (SoftwareDistributionPackage)Serializer.Deserialize(reader);
            }
            PackageId = read.PackageId;
            Title = read.Title;
            Description = read.Description;
            VendorName = read.VendorName;
            ProductNames.AddRange(read.ProductNames);
            PackageUpdateClassification = read.PackageUpdateClassification;
            PackageType = read.PackageType;
            SecurityBulletinId = read.SecurityBulletinId;
            IsInstallable = read.IsInstallable;
            InstallableItems.AddRange(read.InstallableItems);
        }

        public System.Guid PackageId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string VendorName { get; set; }
        public List<string> ProductNames { get; } = new List<string>();
        public PackageUpdateClassification PackageUpdateClassification { get; set; }
        public PackageType PackageType { get; set; }
        public string SecurityBulletinId { get; set; }
        public string IsInstallable { get; set; }
        public List<InstallableItem> InstallableItems { get; } = new List<InstallableItem>();

        /// <summary> An executable: a command line item that succeeds with return code 0. </summary>
        public void PopulatePackageFromExe(string file)
        {
            var item = new CommandLineItem();
            item.ReturnCodes.Add(new ReturnCode { ReturnCodeValue = 0, InstallationResult = InstallationResult.Succeeded });
            Populate(item, file);
        }

        public void PopulatePackageFromWindowsInstaller(string file) => Populate(new WindowsInstallerItem(), file);

        public void PopulatePackageFromWindowsInstallerPatch(string file) => Populate(new WindowsInstallerPatchItem(), file);

        private void Populate(InstallableItem item, string file)
        {
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("Installable file not found", file);
            }
            item.OriginalFileName = Path.GetFileName(file);
            InstallableItems.Clear();
            InstallableItems.Add(item);
        }

        public void Save(string file)
        {
            using (var writer = XmlWriter.Create(file, new XmlWriterSettings { Indent = true }))
            {
                Serializer.Serialize(writer, this);
            }
        }
    }

    [XmlInclude(typeof(CommandLineItem))]
    [XmlInclude(typeof(WindowsInstallerItem))]
    [XmlInclude(typeof(WindowsInstallerPatchItem))]
    public class InstallableItem
    {
        /// <summary> Name of the file the item installs; the publisher takes it from the source folder or signed cabinet. </summary>
        public string OriginalFileName { get; set; }
        public string IsInstallableApplicabilityRule { get; set; }
        public string IsInstalledApplicabilityRule { get; set; }
        public string IsSupersededApplicabilityRule { get; set; }
        public string ApplicabilityMetadata { get; set; }
    }

    public class CommandLineItem : InstallableItem
    {
        public string Arguments { get; set; }
        public List<ReturnCode> ReturnCodes { get; } = new List<ReturnCode>();
    }

    public class WindowsInstallerItem : InstallableItem
    {
        public string InstallCommandLine { get; set; }
    }

    public class WindowsInstallerPatchItem : InstallableItem
    {
        public string InstallCommandLine { get; set; }
    }

    public class ReturnCode
    {
        public int ReturnCodeValue { get; set; }
        public bool IsRebootRequired { get; set; }
        public InstallationResult InstallationResult { get; set; }
    }
}
