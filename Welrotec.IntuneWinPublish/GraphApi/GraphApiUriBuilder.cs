/*
 * Builds Graph request URLs for one app entity by joining segments with slashes onto request URLs
 * taken from the device app management builder. The content version, files, single file and commit
 * URLs nest, each extending the previous one. For example, BuildFileCommitUri gives
 * .../mobileApps/{id}/{odata type}/contentVersions/{cv}/files/{file}/commit.
 */
using Microsoft.Graph;

namespace Welrotec.IntuneWinPublish.GraphApi
{
    internal class GraphApiUriBuilder
    {
        private readonly Entity _entity;
        private readonly IDeviceAppManagementRequestBuilder _deviceAppManagement;

        public GraphApiUriBuilder(Entity entity, IDeviceAppManagementRequestBuilder deviceAppManagement)
        {
            _entity = entity;
            _deviceAppManagement = deviceAppManagement;
        }

        public string BuildContentVersionUri()
        {
            // The entity's OData type, with "#" removed, is inserted as a type-cast segment, e.g.
            // "#microsoft.graph.win32LobApp" becomes "microsoft.graph.win32LobApp". The entity
            // must therefore have both Id and ODataType set.
            return BuildUri(_deviceAppManagement.MobileApps[_entity.Id].RequestUrl, ODataTypeWithoutSegment(), "contentVersions");
        }

        public string BuildFilesUri(string contentVersionId)
        {
            return BuildUri(
                BuildContentVersionUri(),
                contentVersionId,
                "files");
        }

        public string BuildFileUri(string contentVersionId, string fileId)
        {
            return BuildUri(
                BuildFilesUri(contentVersionId),
                fileId);
        }

        public string BuildFileCommitUri(string contentVersionId, string fileId)
        {
            return BuildUri(
                BuildFileUri(contentVersionId, fileId),
                "commit");
        }

        public string BuildCategoryUri()
        {
            return BuildUri(_deviceAppManagement.MobileAppCategories.RequestUrl);
        }

        public string BuildCategoryUri(string categoryId)
        {
            return BuildUri(_deviceAppManagement.MobileAppCategories.RequestUrl, categoryId);
        }

        public string BuildAddAppCategoryUri(string appId)
        {
            // Targets the $ref endpoint of the categories navigation, which adds a reference to an
            // existing category rather than creating a new one.
            return BuildUri(_deviceAppManagement.MobileApps[appId].Request().RequestUrl, "categories", "$ref");
        }

        private static string BuildUri(params string[] uriSegments)
        {
            // Segments are not trimmed, so a segment that starts or ends with "/" produces a
            // doubled slash.
            return string.Join("/", uriSegments);
        }

        private string ODataTypeWithoutSegment()
        {
            return _entity.ODataType.Replace(@"#", "");
        }
    }
}
