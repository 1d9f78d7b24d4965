/*
 * A Response that also carries the access token on success.
 */
namespace Welrotec.IntuneWinPublish.Authentication
{
    public class AuthResponse : Response
    {
        public string AuthToken { get; set; }
    }
}
