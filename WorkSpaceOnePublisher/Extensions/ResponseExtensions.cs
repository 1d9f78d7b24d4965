/*
 * Fills a concrete Response from the outcome of an HTTP call. SetResponse handles a completed
 * HttpWebResponse, SetError handles a thrown exception, and SetErrorAsync handles an
 * HttpResponseMessage. Each method casts the interface back to Response, so they work only on
 * instances of that class. A body whose first non-blank character is '<' is parsed into XmlData;
 * any other body is kept as raw text in JsonData. The success path sets IsSuccess true, and every
 * error path sets it false and fills the Error object created by the Response constructor.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using WorkSpaceOnePublisher.Helpers;
using WorkSpaceOnePublisher.Models;

namespace WorkSpaceOnePublisher.Extensions
{
    public static partial class ResponseExtensions
    {


        internal static void SetResponse(this IWorkSpaceOneResponse resp, HttpWebResponse response, HttpMethod httpMethod)
        {
            var result = (Response) resp;
            using (Stream dataStream = response.GetResponseStream())
            {
                using (StreamReader reader = new StreamReader(dataStream))
                {
                    string responseText = reader.ReadToEnd();
                    // The body type is decided by its first non-whitespace character: "  <root/>"
                    // is parsed as XML, while "{...}" or an empty body is stored as text. If the
                    // XML is malformed, Parse throws out of this method before any status is set,
                    // and RestHelper's catch then routes that exception to SetError.
                    if (responseText.TrimStart().StartsWith("<"))
                    {
                        result.XmlData = XDocument.Parse(responseText, LoadOptions.None);
                    }
                    else
                    {
                        result.JsonData = responseText;
                    }
                    
                }
            }

            result.StatusCode = response.StatusCode;
            result.IsSuccess = true;
        }

        public static void SetError(this IWorkSpaceOneResponse resp, Exception ex) 
        {
            var result = (Response)resp;
            if (ex is WebException webEx)
            {
                // With no response object to read, only the exception details are recorded, and
                // StatusCode becomes Unused when Response is null.
                if (webEx.Status == WebExceptionStatus.ConnectionClosed || webEx.Response == null) // API or Site does not exist or did not answer
                {
                    result.Error.Message = webEx.Message;
                    result.Error.Exception = webEx;
                    result.Error.Data = webEx.Data;
                    result.IsSuccess = false;
                    result.StatusCode = webEx.Response == null ? HttpStatusCode.Unused : ((HttpWebResponse)webEx.Response).StatusCode;
                    return;
                }

                // Reading the error body can itself fail. The catch below then records that second
                // exception instead, and StatusCode keeps whatever value it had before.
                try
                {
                    using (StreamReader sr = new StreamReader(webEx.Response.GetResponseStream()))
                    {
                        string responseText = sr.ReadToEnd();
                        if (responseText.TrimStart().StartsWith("<"))
                        {
                            // Unlike SetResponse, a body that starts with '<' but is not valid XML
                            // falls back to JsonData instead of throwing.
                            try
                            {
                                result.XmlData = XDocument.Parse(responseText, LoadOptions.None);
                            }
                            catch
                            {
                                result.JsonData = responseText;
                            }
                        }
                        else
                        {
                            result.JsonData = responseText;
                        }
                    }

                    result.StatusCode = webEx.Response == null ? HttpStatusCode.Unused : ((HttpWebResponse)webEx.Response).StatusCode;
                    result.Error.Message = webEx.Message;
                    result.Error.Exception = webEx;
                    result.Error.Data = webEx.Data;
                    result.IsSuccess = false;
                }
                catch (Exception e)
                {
                    result.Error.Message = e.Message;
                    result.Error.Exception = e;
                    result.Error.Data = e.Data;
                    result.IsSuccess = false;
                }
            }
            else
            {
                // Exceptions that are not WebException, such as validation failures, carry no HTTP
                // status, so StatusCode is left unchanged.
                result.Error.Message = ex.Message;
                result.Error.Exception = ex;
                result.Error.Data = ex.Data;
                result.IsSuccess = false;
            }
        }

        /// <summary>
        /// Records a non-success HttpResponseMessage: the body, if any, goes to JsonData unparsed,
        /// and the reason phrase becomes the message. Exception and Data are cleared because
        /// nothing was thrown.
        /// </summary>
        public static async Task SetErrorAsync(this IWorkSpaceOneResponse resp, HttpResponseMessage response)
        {
            var result = (Response)resp;
            result.JsonData = null;
            if (response.Content != null)
            {
                result.JsonData = await response.Content.ReadAsStringAsync();
            }
            result.StatusCode = response.StatusCode;
            result.Error.Message = response.ReasonPhrase;
            result.Error.Exception = null;
            result.Error.Data = null;
            result.IsSuccess = false;
        }
 
    }
}
