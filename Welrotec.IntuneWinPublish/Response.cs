/*
 * Result types: a base success flag with error fields, and a publish result that adds the
 * application id, built through static success and error factories.
 */
namespace Welrotec.IntuneWinPublish
{
    public class Response
    {
        public bool Success { get; set; }

        /// <summary>
        /// Defaults to empty, not null, so callers can read it without a null check.
        /// </summary>
        public string ErrorCode { get; set; } = string.Empty;

        public string ErrorMessage { get; set; } = string.Empty;
    }

    public class PublishAppResponse : Response
    {
        public string ApplicationId { get; set; } = string.Empty;

        public static PublishAppResponse SuccessResponse(string applicationId)
        {
            return new PublishAppResponse
            {
                ApplicationId = applicationId,
                Success = true
            };
        }

        /// <summary>
        /// Sets only the message; ErrorCode and ApplicationId stay empty.
        /// </summary>
        public static PublishAppResponse ErrorResponse(string errorMessage)
        {
            return new PublishAppResponse
            {
                ErrorMessage = errorMessage,
                Success = false
            };
        }
    }
}
