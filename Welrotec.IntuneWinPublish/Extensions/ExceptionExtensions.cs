/*
 * Helpers that guard arguments and turn exceptions into failed Response objects. For ADAL service
 * errors, the first service error code is looked up in Constants.AuthErrorMap to get a display
 * message when a mapping exists. Other exceptions flatten their whole inner-exception chain into
 * one message.
 */
using Microsoft.Graph;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System;
using System.Linq;
using System.Text;

namespace Welrotec.IntuneWinPublish.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message argument becomes ArgumentNullException's parameter name.
        /// </summary>
        public static void ThrowIfNull(this object entity, string message)
        {
            if (entity == null)
                throw new ArgumentNullException(message);
        }
        public static Response ToErrorResponse<T>(this AdalServiceException e) where T : Response, new()
        {
            var response = new T();
            response.Success = false;
            response.ErrorMessage = e.GetDisplayMessage();
            // Only the first code is kept; this is null when the exception carries no codes.
            response.ErrorCode = e.ServiceErrorCodes?.FirstOrDefault();
            return response;
        }

        public static string GetDisplayMessage(this AdalServiceException e)
        {
            // Falls back to the exception's own message when there are no codes or the first code
            // has no mapped text.
            if(e.ServiceErrorCodes != null && e.ServiceErrorCodes.Any()&& Constants.AuthErrorMap.ContainsKey(e.ServiceErrorCodes.First()))
                return Constants.AuthErrorMap[e.ServiceErrorCodes.First()];
            return e.Message;
        }
        public static Response ToErrorResponse<T>(this Exception e) where T : Response, new()
        {
            var allMessages = e.GetAllMessages();
            var response = new T();
            response.Success = false;
            response.ErrorMessage = allMessages;
            return response;
        }
        /// <summary>
        /// Walks from the outer to the innermost exception, joining non-empty messages with single
        /// spaces; e.g. outer "A" wrapping "B" gives "A B".
        /// </summary>
        public static string GetAllMessages(this Exception ex)
        {
            var messages = new StringBuilder();
            while (ex != null)
            {
                if (!String.IsNullOrEmpty(ex.Message))
                {
                    if (messages.Length > 0)
                        messages.Append(" ");

                    messages.Append(ex.Message);
                }
                ex = ex.InnerException;
            }
            return messages.ToString();
        }

        /// <summary>
        /// Returns the value unchanged so it can be used inline in an assignment; both null and
        /// empty throw.
        /// </summary>
        internal static string ThrowExceptionIfNullorEmpty(this string property, string propertyName)
        {
            if (string.IsNullOrEmpty(property))
            {
                throw new ArgumentNullException($"{propertyName} is a mandatory property and cannot be empty");
            }
            return property;
        }
    }
}
