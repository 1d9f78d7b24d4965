/*
 * Performs each publishing and query call against one server for a single connection. Every method
 * builds the endpoint URI from the stored connection data through the extensions, creates a fresh
 * RestHelper and returns its Response, so calls share nothing but the connection. The query,
 * update and delete methods and the file upload catch any exception and return a failed Response
 * that carries it; BeginInstall and CreateApplication have no such guard. The upload is the only
 * asynchronous call and sends the whole file, read into memory first.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using WorkSpaceOnePublisher.Models;
using WorkSpaceOnePublisher.Extensions;
using System.Threading;
using System.Net.Http;

namespace WorkSpaceOnePublisher.Helpers
{
    class WorkSpaceOnePublishHelper
    {
        /// <summary>
        /// Set once by the constructor; supplies the server address for every URI built here.
        /// </summary>
        private readonly IWorkSpaceOneConnectionData _connectionData;

        internal WorkSpaceOnePublishHelper(IWorkSpaceOneConnectionData connectionData)
        {
            _connectionData = connectionData;
        }

        /// <summary>
        /// Only the file-name part of filePath goes into the URI, so C:\pkgs\app.msi is uploaded as
        /// app.msi. Because the await sits inside the try, a missing file, a failed request or a
        /// cancellation all come back as a failed Response rather than as an exception.
        /// </summary>
        internal async Task<Response> TryUploadFile(string organizationGroupId, string filePath, CancellationToken cancellationToken)
        {
            try
            {
                var uri = _connectionData.GetUploadFileUri(Path.GetFileName(filePath), organizationGroupId);

                var restHelper = new RestHelper(_connectionData);

                return await restHelper.UploadBlobWebRequestCall(uri, GetFileData(filePath), cancellationToken);
            }
            catch (Exception ex)
            {
                var response = new Response();

                response.SetError(ex);

                return response;
            }
        }

        /// <summary>
        /// There is no try/catch here, so an exception raised while building the URI or during the
        /// call reaches the caller instead of becoming a failed Response.
        /// </summary>
        internal Response BeginInstall(string applicationData)
        {
            var restHelper = new RestHelper(_connectionData);

            return restHelper.JsonWebRequestCall(_connectionData.GetBeginInstallUri(), HttpMethod.Post, applicationData);
        }

        /// <summary>
        /// Has the same shape as BeginInstall but targets the create-application endpoint;
        /// exceptions are likewise not caught here.
        /// </summary>
        internal Response CreateApplication(string applicationData)
        {

            var restHelper = new RestHelper(_connectionData);

            return restHelper.JsonWebRequestCall(_connectionData.GetCreateApplicationUri(), HttpMethod.Post, applicationData);
        }

        public Response GetSystemInfo()
        {
            try
            {
                var restHelper = new RestHelper(_connectionData);
                return restHelper.JsonWebRequestCall(_connectionData.GetSystemInfoUri(), HttpMethod.Get);
            }
            catch (Exception ex)
            {
                var response = new Response();

                response.SetError(ex);

                return response;
            }
        }

        public Response GetAllApplications()
        {
            try
            {
                var restHelper = new RestHelper(_connectionData);

                return restHelper.JsonWebRequestCall(_connectionData.GetAllApplicationsUri(), HttpMethod.Get);
            }
            catch (Exception ex)
            {
                var response = new Response();

                response.SetError(ex);

                return response;
            }
        }

        public Response GetBundledApplications(string bundleId)
        {
            try
            {
                var restHelper = new RestHelper(_connectionData);

                return restHelper.JsonWebRequestCall(_connectionData.GetBundledApplicationsUri(bundleId), HttpMethod.Get);
            }
            catch (Exception ex)
            {
                var response = new Response();

                response.SetError(ex);

                return response;
            }
        }

        /// <summary>
        /// GetApplicationDetails, UpdateApplicationDetails and DeleteApplication share one URI per
        /// application id and differ only in the HTTP method: GET, PUT with applicationData, or
        /// DELETE.
        /// </summary>
        public Response GetApplicationDetails(string applicationId)
        {
            try
            {
                var restHelper = new RestHelper(_connectionData);

                return restHelper.JsonWebRequestCall(_connectionData.ApplicationUri(applicationId), HttpMethod.Get);
            }
            catch (Exception ex)
            {
                var response = new Response();

                response.SetError(ex);

                return response;
            }
        }

        public Response UpdateApplicationDetails(string applicationId, string applicationData)
        {
            try
            {
                var restHelper = new RestHelper(_connectionData);

                return restHelper.JsonWebRequestCall(_connectionData.ApplicationUri(applicationId), HttpMethod.Put, applicationData);
            }
            catch (Exception ex)
            {
                var response = new Response();

                response.SetError(ex);

                return response;
            }
        }

        public Response DeleteApplication(string applicationId)
        {
            try
            {
                var restHelper = new RestHelper(_connectionData);
                return restHelper.JsonWebRequestCall(_connectionData.ApplicationUri(applicationId), HttpMethod.Delete);
            }
            catch (Exception ex)
            {
                var response = new Response();

                response.SetError(ex);

                return response;
            }
        }

        public Response GetOrganizationGroups()
        {
            try
            {
                var restHelper = new RestHelper(_connectionData);

                return restHelper.JsonWebRequestCall(_connectionData.GetOrganizationGroupsUri(), HttpMethod.Get);
            }
            catch (Exception ex)
            {
                var response = new Response();

                response.SetError(ex);

                return response;
            }
        }

        /// <summary>
        /// Reads the file in one pass sized by its length, so the whole package is held in memory;
        /// an empty file yields an empty array. Exceptions from opening the file surface in
        /// TryUploadFile's catch.
        /// </summary>
        private byte[] GetFileData(string filePath)
        {
            byte[] bytes = new byte[0];

            using (FileStream fs = File.OpenRead(filePath))
            {
                using (BinaryReader reader = new BinaryReader(fs))
                {
                    bytes = reader.ReadBytes((int)fs.Length);
                }
            }

            return bytes;
        }
    }
}
