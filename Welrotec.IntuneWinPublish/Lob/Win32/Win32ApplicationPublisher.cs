/*
 * Publishes a Win32 app end to end. It converts the source file to a package, extracts its
 * metadata, and creates the app record in Graph. It then hands content upload and category and
 * group assignment to LobApplicationPublishClient. Any exception along the way is logged, the
 * extraction folder is removed, the created app is rolled back, and a failed PublishAppResponse is
 * returned instead of throwing.
 */
using Welrotec.IntuneWinConversion.IntuneConverter;
using Welrotec.IntuneWinPublish.Extensions;
using Welrotec.IntuneWinPublish.Lob.Win32.Extractor;
using Microsoft.Graph;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Welrotec.IntuneWinPublish.Lob.Win32
{
    public class Win32ApplicationPublisher : LobApplicationPublisherBase
    {
        public Win32ApplicationPublisher(IGraphServiceClient client, MessageContext messageContext) : base(client, messageContext)
        {
        }
        public override async Task<Response> CreateAsync(IntuneMobileApp application)
        {
            //init
            Win32LobApp appToCreate = null;
            // Both are declared outside the try so the catch block can clean up and roll back
            // whatever step was reached; each stays null if failure comes before it is assigned.
            IntuneWinPackage intunePackage = null;
            try
            {
                var intuneMobileApp = application.Cast<IntuneWin32MobileApp>();
                //conversion of intunewin package
                var intuneConverter = new IntuneWinAppConverter();
                string convertedPackagePath = intuneConverter.ConvertPackage(application.SourceFile);
                string filePath = intuneConverter.RenameSpsIntuneFile(convertedPackagePath, application.SpsApplicationName);

                //extract
                var intuneExtractor = new IntuneWinExtractor();
                // When renaming yields no path, the converted package is extracted under its
                // original name.
                intunePackage = intuneExtractor.GetIntunePackageInfo(string.IsNullOrEmpty(filePath) ? convertedPackagePath : filePath);

                //app creation                
                appToCreate = (await CreateNewAppAsync(intuneMobileApp.ToCreate(intunePackage, convertedPackagePath),application)).Cast<Win32LobApp>();

                //app publish
                var appPublisher = new LobApplicationPublishClient(Client, MessageContext);
                // CreateNewAppWithContentId is passed as a callback so the publish client can
                // build the update object that commits a content version.
                await appPublisher.CreateApplication(appToCreate, new LobCreateAppContext
                {
                    IntuneWinPackageInfo = intunePackage,
                    AppContentManifest = null,
                    CreateAppFunc = CreateNewAppWithContentId,
                    AppCategory = application.Category,
                    GroupObjectIds = application.GroupObjectIds
                });
            }
            catch (Exception exception)
            {
                Log(exception.Message);
                // A null path does nothing here, because Directory.Exists returns false for null.
                CleanUpExtractDirectory(intunePackage?.IntuneWinExtractedPath);
                await RollbackApplication(appToCreate);
                return exception.ToErrorResponse<PublishAppResponse>();
            }

            Log("Publish completed.");
            // On success the extraction folder is left in place; only the failure path deletes it.
            return appToCreate.ToCreateResponse();
        }
        /// <summary>
        /// Returns a bare Win32LobApp holding only CommittedContentVersion; e.g. contentVersionId
        /// "1" gives an object whose other properties are all unset.
        /// </summary>
        internal override MobileLobApp CreateNewAppWithContentId(string contentVersionId)
        {
            return new Win32LobApp
            {
                //According to the documentation, we have to set this manually
                CommittedContentVersion = contentVersionId
            };
        }

        private void CleanUpExtractDirectory(string extractedDirectory)
        {
            if (Directory.Exists(extractedDirectory))
            {
                Directory.Delete(extractedDirectory, true);
            }
        }
    }
}
