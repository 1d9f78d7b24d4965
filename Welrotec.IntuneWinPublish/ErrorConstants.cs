/*
 * Message texts for authentication, upload, extraction and category failures. Most are composite
 * format strings, and the number of placeholders each one expects must match the arguments passed
 * with it.
 */
using System.Collections.Generic;

namespace Welrotec.IntuneWinPublish
{
    public static class ErrorConstants
    {
        /// <summary>
        /// Has the same keys and messages as Constants.AuthErrorMap; keys are compared
        /// case-sensitively.
        /// </summary>
        public static Dictionary<string, string> AuthErrorMap = new Dictionary<string, string>
        {
            { "700016", "Specified client id is invalid. Check logs for more details." },
            { "90002", "Specified tenant is invalid. Check logs for more details." },
            { "invalid_tenant", "Specified tenant is invalid. Check logs for more details." },
            { "7000215", "Specified client secret is invalid. Check logs for more details." },
            { "client_id_must_be_guid", "Specified client id is invalid. Check logs for more details." }
        };

        /// <summary>
        /// WaitForFileProcessingAsync fills the one placeholder with the unexpected upload state it
        /// read.
        /// </summary>
        public const string FileUploadStatusNot = "File upload state is not success: {0}";
        /// <summary>
        /// Thrown once the polling loop has used up all its attempts without reaching the success
        /// state.
        /// </summary>
        public const string FileReqNotComplete = "File request did not complete in the allotted time.";

        public const string SilentAuthFailed = "Acquiring auth token silently. Error from silent attempt: {0}";

        public const string InteractiveAuthFailed = "Error Acquiring Token (Interactive): {0}";

        public const string AuthTokenError = "Error occured while acquiring auth token: {0}";

        public const string IconError = "Error extracting Intune plugin icon!";

        public const string ScriptError = "Error extracting Intune custom table creation script!";

        public const string MandatoryPropertyError = "is a mandatory property and cannot be empty";

        public const string AddCategoryError = "Error occured while adding app category: {0}";

        /// <summary>
        /// Two placeholders: first the category name, then the error text.
        /// </summary>
        public const string DeleteCategoryError = "Error occured while removing app category: {0}, error: {1}";
    }
}
