/*
 * Holds the XML namespace, the content types and the server-relative paths that the connection
 * extensions join to a server address to reach each REST endpoint. Every path begins with a slash,
 * so it replaces any path already in the server address. The {0} and {1} placeholders are filled
 * by string.Format, the upload template taking the file name first and the group id second.
 */
namespace WorkSpaceOnePublisher
{
    static class Constants
    {
        internal static class UriConstants
        {
            internal const string WorkSpaceOneXmlNamespace = @"http://www.air-watch.com/servicemodel/resources";

            internal const string AcceptTypeJson = @"application/json";
            /// <summary>
            /// A response content type that starts with this text is parsed as XML; any other
            /// content type is read as text.
            /// </summary>
            internal const string AcceptTypeXml = @"application/xml";

            internal const string PackageInformation = @"PackageInformation";
            internal const string ModelsSupported = @"SupportedModels";

            internal static string SystemInfoTemplate = @"/api/system/info";

            internal static string AllApplicationsTemplate = @"/api/mam/apps/search";
            internal static string BundledApplicationsTemplate = @"/api/mam/apps/search?bundleId={0}";
            internal static string ApplicationTemplate = @"/api/mam/apps/internal/{0}";
            internal static string OrganizationGroupsTemplate = @"/api/system/groups/search";

            internal static string UploadPackageTemplate = @"/api/mam/blobs/uploadblob?filename={0}&organizationgroupid={1}&moduleType=Application";
            internal static string BeginInstallPackageTemplate = @"/api/mam/apps/internal/begininstall";
            internal static string CreateApplicationTemplate = @"/api/mam/apps/internal/application";
        }
    }
}
