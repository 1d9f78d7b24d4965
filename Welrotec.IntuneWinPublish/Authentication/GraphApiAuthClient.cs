/*
 * Turns a GraphApiAuthContext into an ADAL client-credentials token request and wraps the outcome
 * as an AuthResponse. Callers check Success instead of catching exceptions. TestConnection is the
 * same call, so getting a token counts as a working connection.
 */
using System;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Welrotec.IntuneWinPublish.Extensions;

namespace Welrotec.IntuneWinPublish.Authentication
{
    // Acquires the Graph access token by ADAL client credentials; every answer is an AuthResponse.
    public class GraphApiAuthClient
    {
        public async Task<Response> GetAccessTokenAsync(GraphApiAuthContext context)
        {
            try
            {
                // A new TokenCache on each call means no token is reused between calls. The false
                // argument turns off authority validation.
                var authContext = new AuthenticationContext(context.Authority, false, new TokenCache());
                var result = await authContext.AcquireTokenAsync(context.Resource, new ClientCredential(context.ClientId, context.ClientSecret));

                return new AuthResponse { Success = true, AuthToken = result.AccessToken };
            }
            catch (AdalServiceException exception)
            {
                // ADAL service errors and all other exceptions go through the same ToErrorResponse
                // conversion, so every failure comes back as an AuthResponse with its error.
                return exception.ToErrorResponse<AuthResponse>();
            }
            catch (Exception exception)
            {
                return exception.ToErrorResponse<AuthResponse>();
            }
        }

        public Task<Response> TestConnection(GraphApiAuthContext context)
        {
            return GetAccessTokenAsync(context);
        }
    }
}
