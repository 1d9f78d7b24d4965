/*
 * Fills a Response from a finished HTTP exchange or from a failure. The HttpWebResponse overload
 * logs through the shared logger callbacks, then hands the body to one of the two value overloads,
 * which set the data, the status code and IsSuccess together. The SetError overloads mark failure
 * and fill the Error object, which must already exist. IsSuccessful lets callers test a Response
 * that may be null.
 */
using Newtonsoft.Json;
using WorkSpaceOnePublisher.Helpers;
using System;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;

namespace WorkSpaceOnePublisher.Extensions
{
    static partial class ResponseExtensions
    {
        internal static void SetResponse(this Response response, HttpWebResponse httpWebResponse, HttpMethod httpMethod)
        {
            // http completed; call back response logger
            WorkSpaceOnePublisherLogger.Log.HttpResponse?.Invoke(httpWebResponse);

            // Any status other than 200 stores an empty body without reading the stream, so a 204
            // still ends up successful with JsonData empty, while a 404 ends up failed.
            if (httpWebResponse.StatusCode != HttpStatusCode.OK)
            {
                response.SetResponse("", httpWebResponse.StatusCode);
                return;
            }

            using (var responseStream = httpWebResponse.GetResponseStream())
            {
                // StartsWith allows parameters after the type, so application/xml; charset=utf-8
                // is parsed into XmlData; an XML body is not passed to the content logger.
                if (httpWebResponse.ContentType.StartsWith(Constants.UriConstants.AcceptTypeXml))
                {
                    response.SetResponse(XDocument.Load(responseStream), httpWebResponse.StatusCode);
                    return;
                }

                using (var streamReader = new System.IO.StreamReader(responseStream))
                {
                    var content = streamReader.ReadToEnd();
                    // http completed; call back http content logger with the result
                    WorkSpaceOnePublisherLogger.Log.HttpContent?.Invoke(Utilities.FormatJsonString(content), httpMethod);

                    response.SetResponse(content, httpWebResponse.StatusCode);
                    return;
                }
            }
        }

        /// <summary>
        /// IsSuccess comes from the status alone: 200 and 204 count as success, and the default
        /// Unused makes any call without a status a failure.
        /// </summary>
        internal static void SetResponse(this Response response, string jsondata, HttpStatusCode statusCode = HttpStatusCode.Unused)
        {
            response.JsonData = jsondata;
            response.StatusCode = statusCode;
            response.IsSuccess = (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent);
        }

        internal static void SetResponse(this Response response, XDocument xmldata, HttpStatusCode statusCode = HttpStatusCode.Unused)
        {
            response.XmlData = xmldata;
            response.StatusCode = statusCode;
            response.IsSuccess = (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent);
        }

        internal static void SetError(this Response response, Exception exception)
        {
            response.IsSuccess = false;

            response.Error.Message = exception.Message;
            response.Error.Data = exception.Data;
            response.Error.Exception = exception.GetBaseException();
        }

        /// <summary>
        /// This overload is chosen over the Exception one whenever the argument's static type is
        /// WebException. If the server sent a JSON body, its message field is appended, so a (400)
        /// Bad Request message with body {"message":"Invalid file"} ends with Bad Request. Invalid
        /// file.
        /// </summary>
        internal static void SetError(this Response response, WebException exception)
        {
            response.IsSuccess = false;

            response.Error.Message = exception.Message;

            if (exception.Response != null)
            {
                using (var streamReader = new System.IO.StreamReader(exception.Response.GetResponseStream()))
                {
                    try
                    {
                        dynamic jsonResult = JsonConvert.DeserializeObject(streamReader.ReadToEnd());

                        response.Error.Message += string.Format(" {0}", jsonResult.message);
                    }
                    catch (Exception)
                    {
                        // not a JSON error body (an HTML page, XML or nothing): the web error's message stands
                    }
                }
            }

            response.Error.Data = exception.Data;
            response.Error.Exception = exception.GetBaseException();
        }

        /// <summary>
        /// Only the message changes; StatusCode, Data and Exception keep whatever they held before.
        /// </summary>
        internal static void SetError(this Response response, string message)
        {
            response.IsSuccess = false;
            response.Error.Message = message;
        }
        
        internal static bool IsSuccessful(this Response response)
        {
            return response != null && response.IsSuccess;
        }
        

    }
}
