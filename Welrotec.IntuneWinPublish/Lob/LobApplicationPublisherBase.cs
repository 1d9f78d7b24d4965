/*
 * Shared base for app publishers: it holds the Graph client and message context, declares the
 * publish entry point and content-version callback for subclasses, and provides app creation,
 * rollback by deletion and logging.
 */
using Welrotec.IntuneWinPublish.Lob.Win32;
using Microsoft.Graph;
using System;
using System.Threading.Tasks;

namespace Welrotec.IntuneWinPublish.Lob
{
    public abstract class LobApplicationPublisherBase : ILobApplicationPublisher
    {
        protected readonly IGraphServiceClient Client;
        protected MessageContext MessageContext { get; }

        protected LobApplicationPublisherBase(IGraphServiceClient client, MessageContext messageContext)
        {
            Client = client;
            MessageContext = messageContext;
        }

        public abstract Task<Response> CreateAsync(IntuneMobileApp application);

        /// <summary>
        /// Matches the CreateAppCallBack signature, so it can be passed as the callback that builds
        /// the content-version update.
        /// </summary>
        internal abstract MobileLobApp CreateNewAppWithContentId(string contentVersionId);

        /// <summary>
        /// Adds the app through Graph and returns the created object, whose Id later steps need.
        /// The second parameter is not used here but is available to overrides.
        /// </summary>
        protected virtual async Task<MobileApp> CreateNewAppAsync(MobileApp appToCreate, IntuneMobileApp application)
        {
            Log("Creating application in Intune.");
            return await Client.DeviceAppManagement.MobileApps.Request().AddAsync(appToCreate);
        }

        /// <summary>
        /// A null createdApp means nothing was created, so nothing is deleted. Errors from the
        /// delete reach the caller.
        /// </summary>
        protected virtual async Task RollbackApplication(Entity createdApp)
        {
            try
            {
                if (createdApp != null)
                {
                    Log("Rolling back the created application.");
                    await Client.DeviceAppManagement.MobileApps[createdApp.Id].Request().DeleteAsync();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected void Log(string text)
        {
            MessageContext.PostMessage(text);
        }
    }
}
