using System;
using System.Net;
using System.Net.Http.Headers;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

using Newtonsoft.Json;

using WorkSpaceOne;
using WorkSpaceOne.Models;
using WorkSpaceOne.Models.WorkSpaceOne;
using WorkSpaceOnePublisher;
using WorkSpaceOnePublisher.Models;
using WorkSpaceOnePublisher.PackageUploaders;

using Welrotec.SVM.Patch.Daemon.Serialization;

namespace Welrotec.SVM.Patch.Daemon
{
	/// <summary>
	/// Workspace ONE API helper
	/// </summary>
	internal class Ws1Api : IWs1Api
	{
		/// <summary>
		/// Host services provider
		/// </summary>
		private readonly IServiceProvider _services;

		/// <summary>
		/// Daemon config
		/// </summary>
		private readonly IDaemonConfig _config;

		/// <summary>
		/// Token for cancellation of async tasks
		/// </summary>
		private readonly CancellationToken _cancelToken;

		/// <summary>
		/// Workspace ONE publisher
		/// </summary>
		private readonly IWorkSpaceOnePublisher _publisher;

		/// <summary>
		/// Json data builder
		/// </summary>
		private readonly IWorkSpaceOneJsonBuilder _builder;

		/// <summary>
		/// Assignment status of an assigned application
		/// </summary>
		internal const string AssignedStatus = "Assigned";

		/// <summary>
		/// Status of an active application
		/// </summary>
		internal const string ActiveStatus = "Active";

		/// <summary>
		/// Receive data of host WS1 server
		/// </summary>
		private IWorkSpaceOneConnectionData _connectionData = null;
		/// <summary>
		/// Built on the first call and then cached, so later changes to the auth settings are not
		/// picked up. Any type other than Certificate uses user name and password.
		/// </summary>
		private IWorkSpaceOneConnectionData getConnectionData(IDaemonConfig config)
		{
			if (_connectionData == null)
			{
				switch (config.WS1AuthType)
				{
					case AuthenticationType.Certificate:
						_connectionData = new WorkSpaceOneConnectionDataCert(config.Ws1ServerUri,
							config.Ws1TenantId,
							config.Ws1Thumbprint,
							DaemonConfigUtility.FindCertificate);
						break;
					default:
						_connectionData = new WorkSpaceOneConnectionDataBasic(config.Ws1ServerUri,
							config.Ws1TenantId,
							config.Ws1UserName,
							config.Ws1Password);
						break;
				}
			}

			return _connectionData;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="services">Host services provider</param>
		public Ws1Api(IServiceProvider services)
		{
			_services = services;

			// Get cancellation token
			_cancelToken = services.GetService<CancellationToken>();

			// Get the plugin configuration from host services
			_config = services.GetService<IDaemonConfig>();

			// Json data builder
			_builder = _services.GetService<IWorkSpaceOneJsonBuilder>();

			// Workspace ONE publisher helper
			_publisher = _services.GetService<IWorkSpaceOnePublisher>();
			// Routes the publisher's HTTP logging into the daemon log.
			_publisher.Log.HttpRequest = DaemonLogger.Log.HttpRequest;
			_publisher.Log.HttpResponse = DaemonLogger.Log.HttpWebResponse;
			_publisher.Log.HttpContent = DaemonLogger.Log.HttpContent;
		}

		/// <summary>
		/// Build json which should be sended to Ws1 server
		/// </summary>
		/// <param name="file">Package file which was cached</param>
		/// <param name="taskData">Task data</param>
		/// <returns>Application data</returns>
		public WorkSpaceOneAppData BuildApplicationData(IFileCacheEntry file, PublishPackageTaskData taskData)
		{
			DaemonLogger.Log.Ws1AppDetailsBuild(taskData.PackageName);

			// Build json of application data
			var appData = _builder.BuildWorkSpaceOneAppData(file.LocalPath, JsonConvert.SerializeObject(taskData));
			// The organisation group from config replaces whatever the builder set, and it is part
			// of what gets validated.
			appData.LocationGroupId = _config.Ws1OrgGroupId;

			// Validate json of application data
			var resp = _publisher.ValidateAppDetails(JsonConvert.SerializeObject(appData));
			if (!resp.IsSuccess)
				throw new WorkExecutionException("Error building Workspace ONE application details. " + resp.Error.Message);

			return appData;
		}

		/// <summary>
		/// Finds an application in Workspace ONE by bundle id and version
		/// </summary>
		/// <param name="bundleId">Bundle id of the application</param>
		/// <param name="appVersion">Version of the application</param>
		/// <returns>Id of the detected application or null</returns>
		public async Task<string> FindApplicationAsync(string bundleId, string appVersion)
		{
			DaemonLogger.Log.Ws1ApplicationSearch(bundleId, appVersion);

			// Perform WS1 query to query the Internal Application service and return the Installer report.
			var resp = await Task.Run(() => _publisher.GetBundledApplications(getConnectionData(_config), bundleId));

			// Return if error getting bundled application      
			if (!resp.IsSuccess)
				throw new WorkExecutionException("Error obtaining bundled applications from Workspace ONE. " + resp.Error.Message);

			try
			{
				if (resp.StatusCode != HttpStatusCode.NoContent)
				{
					// The value 204 (No Content) success response carries no application data.
					dynamic json = JsonConvert.DeserializeObject(resp.JsonData);

					// An application is detected when the reported version starts with its Workspace ONE version
					foreach (var det in json.Application)
					{
						// Prefix match on version strings: a package version "10.2.3" matches a
						// reported "10.2" or "10.2.3". The first match in the listing wins.
						if (appVersion.StartsWith(det.AppVersion.ToString()))
						{
							object detectedId = det.Id.Value.ToString();
							DaemonLogger.Log.Trace(string.Format("Application is detected in Workspace ONE. (Id: {0})", detectedId));
							// An assigned and active match stops the publish. The catch filter
							// below lets this exception pass through unchanged.
							if ((det.AssignmentStatus == AssignedStatus) && (det.Status == ActiveStatus))
							{
								// If a matching application is found the method will be stopped without processing it
								// Assigned applications can not be updated
								throw new WorkExecutionException("Application assigned is already detected in Worspace ONE. Hence skipping the publish.");
							}

							// Otherwise the id of the detected application is used
							return det.Id.Value;
						}
					}
				}
			}
			catch (Exception ex) when (!(ex is WorkExecutionException))
			{
				throw new WorkExecutionException("Error parsing data of applications obtained from Workspace ONE. " + ex.Message);
			}
			// Null when the server returned 204 or no version matched.
			return null;
		}

		/// <summary>
		/// Update the metadata of an application but leave the package intact.
		/// </summary>
		/// <param name="appId"></param>
		/// <param name="appData"></param>
		/// <returns></returns>
		public async Task<WorkResult> UpdateApplicationAsync(string appId, WorkSpaceOneAppData appData)
		{
			DaemonLogger.Log.Ws1ApplicationUpdate(appId, appData.ApplicationName, appData.AppVersion);
			// For an update, the blob id field carries the existing application id.
			appData.BlobId = appId;

			// Request to update metadata of the application
			var resp = await Task.Run(() => _publisher.UpdateApplicationDetails(getConnectionData(_config), appId, JsonConvert.SerializeObject(appData)));
			if (!resp.IsSuccess)
				throw new WorkExecutionException("Error updating application in Workspace ONE. " + resp.Error.Message);

			DaemonLogger.Log.Ws1UpdateComplete();

			dynamic json = JsonConvert.DeserializeObject(resp.JsonData);
			var results = new PublishPackageTaskUpdateWs1()
			{
				PackageId = appData.ApplicationUniqueId,
				Server = _config.Ws1ServerUri.Host,
				LocationGroupId = appData.LocationGroupId,
				Uuid = (json == null) ? string.Empty : json.Uuid
			};

			// Return updated task with application uuid
			return WorkResult.FromData(results, DaemonTaskStatus.Complete);
		}

		/// <summary>
		/// Delete an application.
		/// </summary>
		/// <param name="appId"></param>
		/// <returns></returns>
		public async Task DeleteApplicationAsync(string appId)
		{
			DaemonLogger.Log.Ws1ApplicationDelete(appId);

			// Request to delete the application
			var resp = await Task.Run(() => _publisher.DeleteApplication(getConnectionData(_config), appId));
			if (!resp.IsSuccess)
				throw new WorkExecutionException("Error deleting application in Workspace ONE. " + resp.Error.Message);

			DaemonLogger.Log.Ws1DeleteComplete();
		}

		/// <summary>
		/// Upload package and publish with Workspace One
		/// </summary>
		/// <param name="file">Package file</param>
		/// <param name="appData">Application data</param>
		public async Task<WorkResult> PublishPackageAsync(IFileCacheEntry file, WorkSpaceOneAppData appData)
		{
			DaemonLogger.Log.Ws1PackageFileUpload(file.LocalPath);

			// Upload the package
			var packageInfo = new PackageInformation() { PackagePath = file.LocalPath };
			var uploader = _publisher.GetPackageUploader(getConnectionData(_config), packageInfo);
			var resp = await Task.Run(() => uploader.UploadPackage(_config.Ws1OrgGroupId, packageInfo, _cancelToken));
			if (!resp.IsSuccess)
				throw new WorkExecutionException("Error uploading package file to Workspace ONE. " + resp.Error.Message);

			dynamic json = JsonConvert.DeserializeObject(resp.JsonData);
			// The blob id from the upload must be set before BeginInstall, which sends it inside
			// the app data. An empty id aborts before any application is created.
			appData.BlobId = json.Value.ToString();
			if (string.IsNullOrEmpty(appData.BlobId))
				throw new WorkExecutionException("Error uploading package file to Workspace ONE. BlobId is empty.");

			DaemonLogger.Log.Ws1ApplicationCreate(appData.ApplicationName, appData.AppVersion, appData.BundleId);

			// Request to begin installation
			resp = await Task.Run(() => uploader.BeginInstall(JsonConvert.SerializeObject(appData)));
			if (!resp.IsSuccess)
				throw new WorkExecutionException("Error creating application in Workspace ONE. " + resp.Error.Message);

			// Return updated task
			json = JsonConvert.DeserializeObject(resp.JsonData);
			DaemonLogger.Log.Ws1PublishComplete(json.Id.Value.ToString());
			var results = new PublishPackageTaskUpdateWs1()
			{
				PackageId = appData.ApplicationUniqueId,
				Server = _config.Ws1ServerUri.Host,
				LocationGroupId = appData.LocationGroupId,
				Uuid = json.Uuid
			};

			return WorkResult.FromData(results, DaemonTaskStatus.Complete);
		}
	}
}
