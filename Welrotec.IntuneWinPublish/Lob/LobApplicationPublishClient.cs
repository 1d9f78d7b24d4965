using IntuneWinPublish.AzureStorage;
using Welrotec.IntuneWinPublish.GraphApi;
using Welrotec.IntuneWinPublish.Extensions;
using Welrotec.IntuneWinPublish.Lob.Win32.Extractor;
using Microsoft.Graph;
using System.Threading.Tasks;
using System;
using System.IO;

namespace Welrotec.IntuneWinPublish.Lob
{
    public class LobApplicationPublishClient
    {
        private readonly IGraphServiceClient _client;
        private readonly MessageContext _messageContext;

        public LobApplicationPublishClient(IGraphServiceClient client, MessageContext messageContext)
        {
            _client = client;
            _messageContext = messageContext;
        }

        /// <summary>
        /// Publishes a Win32 app in this order: content version, file entry, wait for the storage
        /// URI, upload, commit, wait for commit success, categories, content version update, group
        /// assignments, cleanup. The app only points to the new content version after the commit
        /// has succeeded, so a failure part-way never leaves the app on an uncommitted file.
        /// </summary>
        public async Task CreateApplication(MobileLobApp application, LobCreateAppContext createAppContext)
        {
            var uriBuilder = new GraphApiUriBuilder(application, _client.DeviceAppManagement);
            var contentVersion = await CreateContentVersionAsync(uriBuilder.BuildContentVersionUri());

            /*** 5-6 Prepare the File and Create File Entry
            
            You need to prepare your content file, calculate its encrypted size, and then create a new file entry for it in blob storage using the Create File request. 
            The encryption process determines how the file should be encrypted using AES 256 in CBC mode before uploading it. 
            While there is no encryption key as such, the following properties need to provide to describe how to encrypt the file correctly: 
			 * encryptionKey
			 * initializationVector
			 * mac
			 * macKey
			 * profileIdentifier
			 * fileDigest
			 * fileDigestAlgorithm
            ***/

            Log("Preparing the file to be published.");

            // The file entry describes the encrypted package. Its storage URI is only requested
            // once the entry is created.
            var mobileAppContentFileContext = AppContentFileCreator.GetMobileAppContentFile(application, createAppContext.IntuneWinPackageInfo);

            var fileEntry = await CreateFileEntryAsync(mobileAppContentFileContext.MobileAppContentFile, uriBuilder.BuildFilesUri(contentVersion.Id));


            /*** 7-9 Upload file to blob storage

             After you create your file, you can start uploading it. 
			 Use the Get File request to retrieve the current upload and encryption information about the file before uploading it. 
			 The file will not be available right away, so this request should be repeated until the uploadState is set to success. 
			 
             *After this is set, use the azureStorageUri** property to get the URI used to upload the file. 
             
             To upload your file, you need to split it into chunks of 4 MB or less and upload each one to the Azure storage URI using multiple requests. 
             It is recommended these be uploaded in sequential order, although errors during upload might require some to be retransmitted. 
			 
             The maximum file size that can be uploaded is 30 GB, which means this would require at most 7680 upload requests.
            ***/

            var createdFileEntryUri = uriBuilder.BuildFileUri(contentVersion.Id, fileEntry.Id);

            // Wait for azure storage URI to be available
            var appFile = await WaitForFileProcessingAsync(createdFileEntryUri);

            // Upload file to azure storage
            await UploadFileToAzureStorageAsync(appFile.AzureStorageUri, createAppContext.IntuneWinPackageInfo.IntuneWinFilePath);

            // Commit the file.
            await CommitAppContentFileAsync(uriBuilder.BuildFileCommitUri(contentVersion.Id, fileEntry.Id), createAppContext.IntuneWinPackageInfo.FileEncryptionInfoJson);


            /*** 10-11 - Commit the file and verify success

             The final step in the process is committing the file by passing the encryption details to the Get File request to Azure storage.
             
             Following this, the commit state should be polled using Get File request until the uploadState is set to commitFileSuccess. 
			 Until this is set, the file is not ready to be used. 
			 After it is ready, all that remains is to update the mobileAppContent record with the new contentVersion created earlier.
             
             ***/
            await WaitForFileProcessingAsync(createdFileEntryUri, MobileAppContentFileUploadState.CommitFileSuccess, MobileAppContentFileUploadState.CommitFilePending);

            // add categories
            await AddCategoriesToAppAsync(application, uriBuilder, createAppContext.AppCategory);

            // Update content Version
            await UpdateContentVersionAsync(application, createAppContext.CreateAppFunc, contentVersion.Id);

            // Assign Azure groups
            await AddAssignmentGroupsAsync(application, createAppContext);

            // Cleanup Temp & Extracted files      
            await PostPublishCleanup(createAppContext);
        }

        /// <summary>
        /// Every listed group gets a Required install with all notifications hidden. With no
        /// groups, nothing is assigned.
        /// </summary>
        private async Task AddAssignmentGroupsAsync(MobileLobApp application, LobCreateAppContext createAppContext)
        {
            foreach (var groupId in createAppContext.GroupObjectIds)
            {
                var mobileAppAssignment = new MobileAppAssignment
                {
                    Intent = InstallIntent.Required,
                    Target = new GroupAssignmentTarget() { GroupId = groupId },
                    Settings = new Win32LobAppAssignmentSettings()
                    {
                        Notifications = Win32LobAppNotification.HideAll
                    }
                };

                await AddMobileAppAssignmentAsync(application.Id, mobileAppAssignment);
            }
        }

        /// <summary>
        /// A null or empty category is skipped. A missing category is created first, because
        /// linking only works with an existing one.
        /// </summary>
        private async Task AddCategoriesToAppAsync(MobileLobApp application, GraphApiUriBuilder uriBuilder, string appCategory)
        {
            if (string.IsNullOrEmpty(appCategory))
            {
                return;
            }

            var publishClient = new AppCategoryPublishClient(_client, _messageContext);

            // If the category does not exists then this first step should be executed to create a new category and then associate the category to the app.
            if (!publishClient.IsAppCategoryExists(appCategory))
            {
                await publishClient.AddCategoryAsync(appCategory);
            }

            await publishClient.AddApplicationCategoryAsync(uriBuilder, application.Id, appCategory);
        }

        private async Task PostPublishCleanup(LobCreateAppContext createAppContext)
        {
            Log("Cleaning up temporary resources.");

            // The null-conditional chain allows a missing context or package. Directory.Exists
            // returns false for null, so nothing is deleted then.
            var extractedPath = createAppContext?.IntuneWinPackageInfo?.IntuneWinExtractedPath;

            // Delete extracted directory
            if (Directory.Exists(extractedPath))
            {
                Directory.Delete(extractedPath, true);
            }

            //we need to wait for a few seconds since Intune removes app icon data and ResourceAccessUri from record after a few seconds
            await Task.Delay(TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// The callback builds the update body from the content version id. The app is updated by
        /// its id with that body.
        /// </summary>
        private async Task UpdateContentVersionAsync(Entity createdApp, CreateAppCallBack createAppFunc, string contentVersionId)
        {
            Log("Updating the published app with content version.");

            await _client.DeviceAppManagement.MobileApps[createdApp.Id].Request().UpdateAsync(createAppFunc(contentVersionId));
        }

        private async Task AddMobileAppAssignmentAsync(string appId, MobileAppAssignment mobileAppAssignment)
        {
            await _client.DeviceAppManagement.MobileApps[appId].Assignments.Request().AddAsync(mobileAppAssignment);
        }


        /***  Breaking the file up into separate chunks and uploading each chunk to an Azure storage URI ***/
        private async Task UploadFileToAzureStorageAsync(string azureStorageUri, string tempFile)
        {
            Log("Uploading file to azure storage.");

            await AzureStorageClient.UploadFileToAzureStorageAsync(azureStorageUri, tempFile);
        }

        private async Task CommitAppContentFileAsync(string fileCommitUri, string fileEncryptionJsonString)
        {
            Log("Committing the file into Azure storage.");

            await _client.PostJsonAsync<Entity>(fileCommitUri, fileEncryptionJsonString);
        }

        private async Task<Entity> CreateFileEntryAsync(MobileAppContentFile contentFile, string filesUri)
        {
            Log("Creating file entry.");

            return await _client.PostByteAsync<Entity>(filesUri, contentFile);
        }

        /// <summary>
        /// The content version is created with an empty request body.
        /// </summary>
        private async Task<Entity> CreateContentVersionAsync(string contentVersionUri)
        {
            Log("Creating content version.");

            return await _client.PostStringAsync<Entity>(contentVersionUri, string.Empty);
        }


        /// <summary>
        /// THIS IS THE KEY CODE FOR AZURE STORAGE URI
        /// 
        /// 1.) Wait and read LOB app package file which has AzureStorageUri for upload location
        /// </summary>
        /// <param name="fileUri">file uri</param>
        /// <param name="successState">upload state that ends the wait</param>
        /// <param name="pendingState">upload state that keeps the wait going</param>
        /// <returns>Wait for apps content record to reach the success state and return it</returns>
        private async Task<MobileAppContentFile> WaitForFileProcessingAsync(string fileUri, MobileAppContentFileUploadState successState = MobileAppContentFileUploadState.AzureStorageUriRequestSuccess, MobileAppContentFileUploadState pendingState = MobileAppContentFileUploadState.AzureStorageUriRequestPending)
        {
            MobileAppContentFile file = null;
            int attempts = 60;
            int delay = 1;

            Log("Waiting for file entry to be created.");

            while (attempts > 0)
            {
                file = await _client.GetAsync<MobileAppContentFile>(fileUri);

                if (file.UploadState == successState)
                {
                    // Breaking before the decrement keeps attempts above zero, so success on the
                    // last attempt does not reach the timeout throw below.
                    break;
                }
                if (file.UploadState != pendingState)
                {
                    throw new Exception(string.Format(ErrorConstants.FileUploadStatusNot, file.UploadState));
                }

                await Task.Delay(TimeSpan.FromSeconds(delay));

                attempts--;
            }
            if (attempts == 0)
            {
                throw new Exception(ErrorConstants.FileReqNotComplete);
            }
            file.ThrowIfNull(ErrorConstants.FileReqNotComplete);

            return file;
        }

        protected void Log(string text)
        {
            _messageContext.PostMessage(text);
        }
    }
}
