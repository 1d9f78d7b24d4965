/*
 * Holds shared lookup values for authentication, the Graph endpoint, message text, file extensions
 * and default folder and category names, all as constants or static fields.
 */
using System.Collections.Generic;

namespace Welrotec.IntuneWinPublish
{
    public static class Constants
    {
        /// <summary>
        /// Keys are error codes or identifiers, matched with the default case-sensitive comparer.
        /// Several keys lead to the same message, so a lookup tells the kind of failure but not the
        /// exact code.
        /// </summary>
        public static Dictionary<string, string> AuthErrorMap = new Dictionary<string, string>
        {
            { "700016", "Specified client id is invalid. Check logs for more details." },
            { "90002", "Specified tenant is invalid. Check logs for more details." },
            { "invalid_tenant", "Specified tenant is invalid. Check logs for more details." },
            { "7000215", "Specified client secret is invalid. Check logs for more details." },
            { "client_id_must_be_guid", "Specified client id is invalid. Check logs for more details." }
        };

        public const string BaseUri = "https://graph.microsoft.com/v1.0";
        /// <summary>
        /// Composite format string with a single placeholder after the sign-in host.
        /// </summary>
        internal const string AadInstance = "https://login.microsoftonline.com/{0}";

        internal const string Resource = "https://graph.microsoft.com";

        /// <summary>
        /// Needs exactly one format argument, the error detail.
        /// </summary>
        public const string AuthTokenError = "Error occured while acquiring auth token: {0}";

        /// <summary>
        /// Sentence without a subject, so the property name has to be placed before it.
        /// </summary>
        public const string MandatoryPropertyError = "is a mandatory property and cannot be empty";

        public const string ExtractDirectory = "Extract";

        /// <summary>
        /// Each extension includes the leading dot, the same form Path.GetExtension returns.
        /// </summary>
        public const string MSIFILEEXTENSION = ".msi";
        public const string EXEFILEEXTENSION = ".exe";
        public const string PS1FILEEXTENSION = ".ps1";
        public const string INTUNEFOLDER = "Intune";
        public const string DEFAULTCATEGORY = "Welrotec Packages";
    }
}
