// Stand-in for Azure AD sign-in (https://login.microsoftonline.com) as ADAL 5.3.0 uses it for the client-credentials grant:
// instance discovery, then /{tenant}/oauth2/token for the applications registered here; others are refused with the
// AADSTS error JSON (error, error_description, error_codes) that ADAL turns into an AdalServiceException.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs.Cloud
{
    public partial class CloudStandIn
    {
        readonly List<string[]> _applications = new List<string[]>();
        readonly HashSet<string> _tokens = new HashSet<string>();

        /// <summary>Registers an application (its client id and secret) in a tenant.</summary>
        public void RegisterApplication(string tenantId, string clientId, string clientSecret)
        {
            lock (_sync)
            {
                _applications.Add(new[] { tenantId, clientId, clientSecret });
            }
        }

        Reply SignIn(Request request)
        {
            var segments = request.Path.Trim('/').Split('/');
            if (request.Method == "GET" && request.Path == "/common/discovery/instance")
            {
                var tenant = new Uri(request.Query["authorization_endpoint"]).AbsolutePath.Trim('/').Split('/')[0];
                return Json(200, new JObject
                {
                    ["tenant_discovery_endpoint"] = $"https://{LoginHost}/{tenant}/.well-known/openid-configuration",
                    ["api-version"] = "1.1",
                    ["metadata"] = new JArray(new JObject
                    {
                        ["preferred_network"] = LoginHost,
                        ["preferred_cache"] = LoginHost,
                        ["aliases"] = new JArray(LoginHost)
                    })
                });
            }
            if (request.Method != "POST" || segments.Length != 3 || segments[1] != "oauth2" || segments[2] != "token")
            {
                return new Reply(404);
            }

            var form = ParseQuery(request.Text);
            form.TryGetValue("client_id", out var clientId);
            form.TryGetValue("client_secret", out var secret);
            var inTenant = _applications.Where(a => a[0].Equals(segments[0], StringComparison.OrdinalIgnoreCase)).ToList();
            if (!form.TryGetValue("grant_type", out var grant) || grant != "client_credentials")
            {
                return AadError(400, "unsupported_grant_type", 70003, "The app requested an unsupported grant type.");
            }
            if (inTenant.Count == 0)
            {
                return AadError(400, "invalid_request", 90002, $"Tenant '{segments[0]}' not found. Check to make sure you have the correct tenant ID and are signing into the correct cloud.");
            }
            var application = inTenant.FirstOrDefault(a => a[1].Equals(clientId, StringComparison.OrdinalIgnoreCase));
            if (application == null)
            {
                return AadError(400, "unauthorized_client", 700016, $"Application with identifier '{clientId}' was not found in the directory '{segments[0]}'.");
            }
            if (application[2] != secret)
            {
                return AadError(401, "invalid_client", 7000215, "Invalid client secret provided. Ensure the secret being sent in the request is the client secret value, not the client secret ID.");
            }

            // The access token is two random GUIDs in hex joined together, not the signed JWT that
            // Azure AD issues, so only the Graph handler of this class, which looks it up in
            // _tokens, accepts it.
            var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            _tokens.Add(token);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The requested resource is echoed back without any check, whereas Azure AD refuses a
            // resource it does not know.
            form.TryGetValue("resource", out var resource);
            return Json(200, new JObject
            {
                ["token_type"] = "Bearer",
                ["expires_in"] = "3599",
                ["ext_expires_in"] = "3599",
                ["expires_on"] = (now + 3599).ToString(),
                ["not_before"] = now.ToString(),
                ["resource"] = resource,
                ["access_token"] = token
            });
        }

        static Reply AadError(int status, string error, int code, string description)
        {
            return Json(status, new JObject
            {
                ["error"] = error,
                ["error_description"] = $"AADSTS{code}: {description}\r\nTrace ID: {Guid.NewGuid()}\r\nCorrelation ID: {Guid.NewGuid()}\r\nTimestamp: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z",
                ["error_codes"] = new JArray(code),
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ssZ"),
                ["trace_id"] = Guid.NewGuid().ToString(),
                ["correlation_id"] = Guid.NewGuid().ToString()
            });
        }
    }
}
