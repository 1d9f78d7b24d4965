/*
 * Wraps a Graph service client authenticated with a fixed bearer token, and exposes app publishing
 * and app deletion. Publishing is handed to the publisher that LobApplicationFactory chooses.
 * Deletion calls the device app management endpoint directly and reports Graph failures both to
 * the MessageContext and as a failed Response.
 */
using Welrotec.IntuneWinPublish.Extensions;
using Welrotec.IntuneWinPublish.Lob;
using Microsoft.Graph;
using System.Net.Http;
using System.Threading.Tasks;

namespace Welrotec.IntuneWinPublish.GraphApi
{
    public class GraphApiClient
    {
        private readonly IGraphServiceClient _client;
        private readonly IDeviceAppManagementRequestBuilder _deviceManagement;
        private readonly MessageContext _messageContext;

        public GraphApiClient(string accessToken,MessageContext messageContext)
        {
            // Every outgoing request gets the same token passed to the constructor; nothing here
            // refreshes it.
            _client = new GraphServiceClient(
                "https://graph.microsoft.com/v1.0",new DelegateAuthenticationProvider(
                requestMessage =>
                {
                    requestMessage
                        .Headers
                        .Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("bearer", accessToken);
                        return Task.FromResult(0);
                }));
            _deviceManagement = _client.DeviceAppManagement;
            _messageContext = messageContext;
        }

        public async Task<Response> PublishLobApplicationAsync(IntuneMobileApp application)
        {
            // A new factory is built on each call from the shared client and message context.
            var lobAppFactory = new LobApplicationFactory(_client, _messageContext);
            return await lobAppFactory.CreatePublisher().CreateAsync(application);
        }


        public async Task<Response> DeleteApplicationAsync(string applicationId)
        {
            try
            {
                // Only ServiceException is caught here; any other exception propagates to the
                // caller.
                await _deviceManagement.MobileApps[applicationId].Request().DeleteAsync();

                return new Response { Success = true };
            }
            catch (ServiceException exception)
            {
                _messageContext.PostMessage(exception.Message);
                return exception.ToErrorResponse<Response>();
            }
        }
    }
}
