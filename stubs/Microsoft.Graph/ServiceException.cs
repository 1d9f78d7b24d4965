// Stands in for the Microsoft Graph SDK 1.x-3.x Error and ServiceException: the error a Graph call answered, with its HTTP status.
using System;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Graph
{
    /// <summary>
    /// Only Code and Message are kept; the SDK's Error also carries InnerError and AdditionalData.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Error
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }

    public class ServiceException : Exception
    {
        public ServiceException(Error error, HttpStatusCode statusCode = default)
            : base($"Code: {error?.Code}\r\nMessage: {error?.Message}")
        {
            Error = error;
            StatusCode = statusCode;
        }

        public Error Error { get; }
        public HttpStatusCode StatusCode { get; }
    }
}
