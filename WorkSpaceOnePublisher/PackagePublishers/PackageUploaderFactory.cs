/*
 * Chooses the publisher class for a package from its file extension.
 */
using WorkSpaceOnePublisher.Enums;
using WorkSpaceOnePublisher.Helpers;
using WorkSpaceOnePublisher.Models;
using IWorkSpaceOnePackagePublisher = WorkSpaceOnePublisher.PackageUploaders.IWorkSpaceOnePackagePublisher;

namespace WorkSpaceOnePublisher.PackagePublishers
{
    internal static class PackageUploaderFactory
    {
        internal static IWorkSpaceOnePackagePublisher GetPackageUploader
        (IWorkSpaceOneConnectionData data, PackageInformation packageInfo)
        {
            // GetPackageType throws for unrecognized extensions. The null default is therefore
            // reached only for Unknown, which comes from a null or empty path.
            switch (PackageHelper.GetPackageType(packageInfo))
            {
                case PackageType.Msi:
                    return new MsiPublisher(data);
                case PackageType.Exe:
                    return new ExePublisher(data);
                default:
                    return null;
            }
        }

    }
}
