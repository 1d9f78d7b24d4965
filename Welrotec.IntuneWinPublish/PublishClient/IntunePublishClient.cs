/*
 * Front end for publishing a package. The constructor gets an access token synchronously and
 * builds a Graph client that logs to the console. PublishPackage turns the JSON input into an app
 * model, applies the category and group ids from the deployment data, and runs the publish
 * synchronously.
 */
using Welrotec.IntuneWinPublish.Authentication;
using Welrotec.IntuneWinPublish.Converter;
using Welrotec.IntuneWinPublish.Extensions;
using Welrotec.IntuneWinPublish.GraphApi;

namespace Welrotec.IntuneWinPublish.PublishClient
{
    public class IntunePublishClient
    {
        private GraphApiClient _client;

        private readonly IntuneDeploymentData _intuneDeploymentData;

        private readonly AuthResponse _authResponse;

        public IntunePublishClient(IntuneDeploymentData intuneDeploymentData)
        {
            var context = new GraphApiAuthContext(intuneDeploymentData);

            var authClient = new GraphApiAuthClient();

            // The token is fetched during construction, so creating this object blocks on a
            // network call.
            var accessTokenResponse = AsyncExecutor.RunSync(() =>
                    authClient.GetAccessTokenAsync(context)).Cast<AuthResponse>();

            _authResponse = accessTokenResponse;
            // The null-conditional operator gives a null token to the client when no auth response
            // came back.
            _client = new GraphApiClient(accessTokenResponse?.AuthToken, new MessageContext(WriteLog));

            _intuneDeploymentData = intuneDeploymentData;
        }

        public PublishAppResponse PublishPackage(string svmJsonData, string sourceFile, string extension)
        {
            // Stops early only when Success is false. A null response makes the comparison false,
            // so publishing goes ahead in that case.
            if (_authResponse?.Success == false)
                return PublishAppResponse.ErrorResponse(_authResponse.ErrorMessage);

            var intuneJsonBuilder = new IntuneJsonBuilder(svmJsonData);

            var mobileApp = intuneJsonBuilder.GetIntuneJson(sourceFile, extension);

            // The deployment data overrides any category or groups set by the JSON builder.
            mobileApp.Category = _intuneDeploymentData.AppCategory;

            mobileApp.GroupObjectIds = _intuneDeploymentData.IntuneObjectIds;

            return AsyncExecutor.RunSync(() =>
                  _client.PublishLobApplicationAsync(mobileApp)).Cast<PublishAppResponse>();
        }

        /// <summary>
        /// Message sink used by the Graph client's MessageContext.
        /// </summary>
        private void WriteLog(string message)
        {
            System.Console.WriteLine(message);
        }
    }
}
