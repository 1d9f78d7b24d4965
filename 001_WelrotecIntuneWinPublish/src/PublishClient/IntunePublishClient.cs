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

        public IntunePublishClient(IntuneDeploymentData intuneDeploymentData)
        {
            var context = new GraphApiAuthContext(intuneDeploymentData);

            var authClient = new GraphApiAuthClient();

            var accessTokenResponse = AsyncExecutor.RunSync(() =>
                    authClient.GetAccessTokenAsync(context)).Cast<AuthResponse>();

            _client = new GraphApiClient(accessTokenResponse?.AuthToken, new MessageContext(WriteLog));

            _intuneDeploymentData = intuneDeploymentData;
        }

        public PublishAppResponse PublishPackage(string svmJsonData, string sourceFile, string extension)
        {
            var intuneJsonBuilder = new IntuneJsonBuilder(svmJsonData);

            var mobileApp = intuneJsonBuilder.GetIntuneJson(sourceFile, extension);

            mobileApp.Category = _intuneDeploymentData.AppCategory;

            mobileApp.GroupObjectIds = _intuneDeploymentData.IntuneObjectIds;

            var response = AsyncExecutor.RunSync(() =>
                  _client.PublishLobApplicationAsync(mobileApp)).Cast<PublishAppResponse>();

            return response;
        }

        private void WriteLog(string message)
        {
            System.Console.WriteLine(message);
        }
    }
}
