/*
 * Maps a package file path to a PackageType by its extension, ignoring case. The extensions .msi
 * and .exe are known, a null or empty path gives Unknown, and any other extension throws.
 */
using System.IO;
using WorkSpaceOnePublisher.Enums;
using WorkSpaceOnePublisher.Models;

namespace WorkSpaceOnePublisher.Helpers
{
    internal static class PackageHelper
    {
        internal static PackageType GetPackageType(PackageInformation packageInfo)
        {
            return GetPackageTypeFromPath(packageInfo.PackagePath);

        }

        private static PackageType GetPackageTypeFromPath(string filePath)
        {
            if (Utilities.IsNullOrEmpty(filePath))
            {
                return PackageType.Unknown;
            }

            // Path.GetExtension takes only the last extension, so "Setup.MSI" gives ".msi" and
            // "tool.zip.exe" gives ".exe". A path with no extension gives "", which falls to the
            // throwing default.
            string extension = Path.GetExtension(filePath).ToLower();
            switch (extension)
            {
                case ".msi":
                    return  PackageType.Msi;
                case ".exe":
                    return PackageType.Exe;
                default:
                    throw new WorkspaceOnePublisherException("Unknown package type. " + extension);
            }
        }
    }
}
