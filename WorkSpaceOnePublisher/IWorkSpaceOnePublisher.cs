using System.Net.Http;
using System.Net;
using WorkSpaceOnePublisher.Models;
using WorkSpaceOnePublisher.PackageUploaders;
using System.Xml.Linq;

namespace WorkSpaceOnePublisher
{
    /// <summary>
    /// This library facilitates creating new/ updating existing Applications in WorkSpaceOne.
    /// </summary>
    public interface IWorkSpaceOnePublisher
    {
        /// <summary>
        /// Sets a callback method to receive logging of HTTP requests, responses, and content.
        /// </summary>
        IWorkSpaceOnePublisherLogger Log { get; }
        IWorkSpaceOneResponse GetSystemInfo(IWorkSpaceOneConnectionData connectionData);
        IWorkSpaceOneResponse GetAllApplications(IWorkSpaceOneConnectionData connectionData);
        IWorkSpaceOneResponse GetBundledApplications(IWorkSpaceOneConnectionData connectionData, string bundleId);
        IWorkSpaceOneResponse GetApplicationDetails(IWorkSpaceOneConnectionData connectionData, string applicationId);
        IWorkSpaceOneResponse UpdateApplicationDetails(IWorkSpaceOneConnectionData connectionData, string applicationId, string applicationData);
        IWorkSpaceOneResponse DeleteApplication(IWorkSpaceOneConnectionData connectionData, string applicationId);
        IWorkSpaceOneResponse GetOrganizationGroups(IWorkSpaceOneConnectionData connectionData);
        IWorkSpaceOneResponse ValidateAppDetails(string packageJson);

        /// <summary>
        /// This package loader is responsible for uploading package, creating the WorkSpaceOne application and publish
        /// </summary>
        IWorkSpaceOnePackagePublisher GetPackageUploader(IWorkSpaceOneConnectionData connectionData, PackageInformation packageInfo);
    }

    /// <summary>
    /// Log action with the resulting http response.
    /// </summary>
    /// <param name="response"></param>
    public delegate void LogHttpResponseCallback(HttpWebResponse response);

    /// <summary>
    /// Log the url and http method before initiating the request.
    /// </summary>
    public delegate void LogHttpRequestCallback(string url, HttpMethod method);

    /// <summary>
    /// Log the resulting http content from an http request.
    /// </summary>
    public delegate void LogHttpContentCallback(string data, HttpMethod method = null);

    public interface IWorkSpaceOnePublisherLogger
    {
        LogHttpRequestCallback HttpRequest { get; set; }
        LogHttpResponseCallback HttpResponse { get; set; }
        LogHttpContentCallback HttpContent { get; set; }
    }

    /// <summary>
    /// Represents the parsed response from a WorkSpaceOne server.
    /// </summary>
    public interface IWorkSpaceOneResponse
    {
        string WorkSpaceOnePackageId { get; set; }
        /// <summary>
        /// A JSON payload to be passed back to the caller.
        /// </summary>
        string JsonData { get; set; }
        /// <summary>
        /// An XML document to be passed back to the caller.
        /// </summary>
        XDocument XmlData { get; set; }

        // Application UUID in WorkSpaceOne for this application.
        string ApplicationUuid { get; set; }

        // Organization group Id of this application.
        string OrganizationUuid { get; set; }

        /// <summary>
        /// Http status code of the response.
        /// </summary>
        HttpStatusCode StatusCode { get; set; }
        /// <summary>
        /// True if response status is OK.
        /// </summary>
        bool IsSuccess { get; set; }
        /// <summary>
        /// If the response was not successful, the error message is in this object.
        /// </summary>
        Error Error { get; set; }
    }
}
