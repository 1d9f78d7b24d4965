/*
 * Public entry point of the publisher library, plus the shared types it returns.
 * WorkSpaceOnePublisher validates the caller's connection data first, then creates a new
 * WorkSpaceOnePublishHelper for each call and returns its IWorkSpaceOneResponse. Connection-data
 * errors are thrown to the caller. ValidateAppDetails instead catches errors from the JSON checks
 * and reports them in the response. Logging goes through one static WorkSpaceOnePublisherLogger
 * whose callbacks the request code invokes only when they are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Xml.Linq;
using WorkSpaceOnePublisher.Enums;
using WorkSpaceOnePublisher.Extensions;
using WorkSpaceOnePublisher.Helpers;
using WorkSpaceOnePublisher.Models;
using WorkSpaceOnePublisher.PackagePublishers;


namespace WorkSpaceOnePublisher
{
    /// <summary>
    /// Holds optional logging callbacks for the whole process. The private constructor stops other
    /// code from creating further instances, so callers work through Log.
    /// </summary>
    public class WorkSpaceOnePublisherLogger : IWorkSpaceOnePublisherLogger
    {
        private WorkSpaceOnePublisherLogger()
        {
        }

        public static WorkSpaceOnePublisherLogger Log = new WorkSpaceOnePublisherLogger();

        public LogHttpRequestCallback HttpRequest { get; set; }

        public LogHttpResponseCallback HttpResponse { get; set; }

        public LogHttpContentCallback HttpContent { get; set; }
    }

    /// <summary>
    /// Checks a package JSON string in two steps: first the mandatory top-level properties, then
    /// the first entry of SupportedModels.Model. Any failed check throws.
    /// </summary>
    internal class PropertyValidator
    {
        private readonly string _packageJson;
        internal PropertyValidator(string packageJson)
        {
            _packageJson = packageJson;
        }
        internal void Validate()
        {
            this.ValidateMandatoryProperties();
            this.ValidateSupportedModels();
        }

        private void ValidateMandatoryProperties()
        {
            var packageObj = Utilities.GetJsonData<WorkSpaceOneMandatoryProperties>(this._packageJson);
            Utilities.HasValidData(packageObj);
        }

        private void ValidateSupportedModels()
        {
            // An empty Model list makes First throw; ValidateAppDetails turns that into an error
            // response.
            IEnumerable<DeviceModel> packageModels = Utilities.GetJsonData<SupportedModels>(this._packageJson, "SupportedModels").Model;
            DeviceModel firstModel = packageModels.First();
            Utilities.HasValidData(firstModel);
        }
    }

    /// <summary>
    /// Concrete result filled by the ResponseExtensions methods. A new instance starts with
    /// IsSuccess false, StatusCode Unused and an empty Error, so it reads as a failure until
    /// something sets it.
    /// </summary>
    internal class Response : IWorkSpaceOneResponse
    {
        public string WorkSpaceOnePackageId { get; set; }
        public string JsonData { get; set; }
        public XDocument XmlData { get; set; }
        public bool IsSuccess { get; set; }
        public Error Error { get; set; }
        public string OrganizationUuid { get; set; }
        public string ApplicationUuid { get; set; }
        public System.Net.HttpStatusCode StatusCode { get; set; } = System.Net.HttpStatusCode.Unused;

        public Response()
        {
            this.Error = new Error();
        }

    }


    /// <summary>
    /// Details of a failed call. For an HTTP error reply recorded by SetErrorAsync, Exception and
    /// Data are null.
    /// </summary>
    public class Error
    {
        public Exception Exception { get; set; }

        public System.Collections.IDictionary Data { get; set; }

        public string Message { get; set; }

    }


    /// <summary>
    /// Thrown for missing connection settings, unrecognized package extensions and failed property
    /// checks.
    /// </summary>
    [Serializable]
    internal class WorkspaceOnePublisherException : Exception
    {
        public WorkspaceOnePublisherException()
        {
        }

        public WorkspaceOnePublisherException(string message) : base(message)
        {
        }

        public WorkspaceOnePublisherException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected WorkspaceOnePublisherException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }

	public class WorkSpaceOnePublisher: IWorkSpaceOnePublisher
	{
		private readonly IServiceProvider _services;

		/// <summary>
		/// Exposes the shared static logger, so a callback set here affects every publisher in the
		/// process.
		/// </summary>
		public IWorkSpaceOnePublisherLogger Log { get; } = WorkSpaceOnePublisherLogger.Log;


		public WorkSpaceOnePublisher(IServiceProvider services = null)
		{
			this._services = services;
		}


		/// <summary>
		/// As in the other connection-based calls, Validate runs first and throws
		/// WorkspaceOnePublisherException on missing settings before any request is made.
		/// </summary>
		public IWorkSpaceOneResponse GetSystemInfo(IWorkSpaceOneConnectionData connectionData)
		{
            connectionData.Validate();
			WorkSpaceOnePublishHelper helper = new WorkSpaceOnePublishHelper(connectionData);
			return helper.GetSystemInfo();

		}

        public IWorkSpaceOneResponse GetAllApplications(IWorkSpaceOneConnectionData connectionData)
        {
            connectionData.Validate();
            WorkSpaceOnePublishHelper helper = new WorkSpaceOnePublishHelper(connectionData);
            return helper.GetAllApplications();
        }

        public IWorkSpaceOneResponse GetBundledApplications(IWorkSpaceOneConnectionData connectionData, string bundleId)
        {
            connectionData.Validate();

            WorkSpaceOnePublishHelper helper = new WorkSpaceOnePublishHelper(connectionData);
            return helper.GetBundledApplications(bundleId);
        }


        public IWorkSpaceOneResponse GetApplicationDetails(IWorkSpaceOneConnectionData connectionData, string applicationId)
        {
            connectionData.Validate();

            WorkSpaceOnePublishHelper helper = new WorkSpaceOnePublishHelper(connectionData);
            return helper.GetApplicationDetails(applicationId);
        }


        public IWorkSpaceOneResponse UpdateApplicationDetails(IWorkSpaceOneConnectionData connectionData, string applicationId, string applicationData)
        {
            connectionData.Validate();

            WorkSpaceOnePublishHelper helper = new WorkSpaceOnePublishHelper(connectionData);
            return helper.UpdateApplicationDetails(applicationId, applicationData);
        }

        public IWorkSpaceOneResponse DeleteApplication(IWorkSpaceOneConnectionData connectionData, string applicationId)
        {
            connectionData.Validate();

            WorkSpaceOnePublishHelper helper = new WorkSpaceOnePublishHelper(connectionData);
            return helper.DeleteApplication(applicationId);
        }

        public IWorkSpaceOneResponse GetOrganizationGroups(IWorkSpaceOneConnectionData connectionData)
        {
            connectionData.Validate();

            WorkSpaceOnePublishHelper helper = new WorkSpaceOnePublishHelper(connectionData);
            return helper.GetOrganizationGroups();
        }

        /// <summary>
        /// Starts as a success and becomes a failure only if a validation step throws; no server is
        /// contacted.
        /// </summary>
        public IWorkSpaceOneResponse ValidateAppDetails(string packageJson)
        {
            Response response = new Response { IsSuccess = true };
            try
            {
                PropertyValidator validator = new PropertyValidator(packageJson);
                validator.Validate();
            }
            catch (Exception e)
            {
                response.SetError(e);
            }

            return response;
        }

        /// <summary>
        /// Returns an MsiPublisher or ExePublisher based on the path extension, or null when
        /// PackagePath is empty. Any other extension throws.
        /// </summary>
        public PackageUploaders.IWorkSpaceOnePackagePublisher GetPackageUploader(IWorkSpaceOneConnectionData connectionData, PackageInformation packageInfo)
        {
            connectionData.Validate();
            return PackageUploaderFactory.GetPackageUploader(connectionData, packageInfo);

        }
    }
}
