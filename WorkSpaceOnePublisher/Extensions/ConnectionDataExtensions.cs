using static WorkSpaceOnePublisher.Constants;
using WorkSpaceOnePublisher.Models;
using System;

namespace WorkSpaceOnePublisher.Extensions
{
    static class ConnectionDataExtensions
    {
        internal static Uri GetSystemInfoUri(this IWorkSpaceOneConnectionData data)
        {
            return new Uri(data.ServerUrl, UriConstants.SystemInfoTemplate);
        }

        internal static Uri GetAllApplicationsUri(this IWorkSpaceOneConnectionData data)
        {
            return new Uri(data.ServerUrl, UriConstants.AllApplicationsTemplate);
        }

        internal static Uri GetBundledApplicationsUri(this IWorkSpaceOneConnectionData data, string bundleId)
        {
            return new Uri(data.ServerUrl, string.Format(UriConstants.BundledApplicationsTemplate, bundleId));
        }

        internal static Uri ApplicationUri(this IWorkSpaceOneConnectionData data, string applicationId)
        {
            return new Uri(data.ServerUrl, string.Format(UriConstants.ApplicationTemplate, applicationId));
        }

        internal static Uri GetOrganizationGroupsUri(this IWorkSpaceOneConnectionData data)
        {
            return new Uri(data.ServerUrl, UriConstants.OrganizationGroupsTemplate);
        }

        /// <summary>
        /// fileName becomes the filename query value and groupId the organizationgroupid value, so
        /// app.msi and 570 give
        /// /api/mam/blobs/uploadblob?filename=app.msi&amp;organizationgroupid=570&amp;moduleType=Application.
        /// </summary>
        internal static Uri GetUploadFileUri(this IWorkSpaceOneConnectionData data, string fileName, string groupId)
        {
            return new Uri(data.ServerUrl, string.Format(UriConstants.UploadPackageTemplate, fileName, groupId));
        }

        internal static Uri GetBeginInstallUri(this IWorkSpaceOneConnectionData data)
        {
            return new Uri(data.ServerUrl, UriConstants.BeginInstallPackageTemplate);
        }

        internal static Uri GetCreateApplicationUri(this IWorkSpaceOneConnectionData data)
        {
            return new Uri(data.ServerUrl, UriConstants.CreateApplicationTemplate);
        }
    }
}
