/*
 * Copies the tenant and client credentials from IntuneDeploymentData. It builds the sign-in
 * authority by formatting Constants.AadInstance with the tenant id, and takes the resource from
 * Constants. Every value is set once in the constructor and is read-only afterwards.
 */
namespace Welrotec.IntuneWinPublish.Authentication
{
    // The Azure AD application (client credentials) that signs in to Microsoft Graph.
    public class GraphApiAuthContext
    {
        public GraphApiAuthContext(IntuneDeploymentData data)
        {
            TenantId = data.TenantId;
            ClientId = data.ClientId;
            ClientSecret = data.ClientSecret;
            Authority = string.Format(Constants.AadInstance, TenantId);
            Resource = Constants.Resource;
        }

        public static GraphApiAuthContext Create(IntuneDeploymentData data)
        {
            return new GraphApiAuthContext(data);
        }

        public string TenantId { get; }

        public string ClientId { get; }

        public string ClientSecret { get; }

        public string Authority { get; }

        public string Resource { get; }
    }
}
