/*
 * Checks the given credentials by building an auth context from them and returning the auth
 * client's test result.
 */
using System.Threading.Tasks;
using Welrotec.IntuneWinPublish.Authentication;

namespace Welrotec.IntuneWinPublish
{
    public class IntunePlugin
    {
        public async Task<Response> TestConnection(IntuneDeploymentData credentials)
        {
            var intuneCredentials = GraphApiAuthContext.Create(credentials);

            return await new GraphApiAuthClient().TestConnection(intuneCredentials);
        }
    }
}
