/*
 * Holds the Graph URI path segments, sign-in endpoints and permission scopes used to build
 * requests and get tokens.
 */
namespace Welrotec.IntuneWinPublish
{
    public static class UriConstants
    {
        internal const string ContentVersions = "contentVersions";
        internal const string Files = "files";
        internal const string Commit = "commit";
        internal const string Categories = "categories";
        /// <summary>
        /// OData segment used to address a reference link instead of the entity it points to.
        /// </summary>
        internal const string Ref = "$ref";

        internal const string AadInstance = "https://login.microsoftonline.com/{0}";

        internal const string Resource = "https://graph.microsoft.com";

        /// <summary>
        /// The only scope requested: read and write access to Intune apps.
        /// </summary>
        internal static readonly string[] Scopes = { "DeviceManagementApps.ReadWrite.All" };
    }
}
