/*
 * Sends authenticated HTTP calls with HttpWebRequest and turns each outcome into a Response. Both
 * entry points build the request through CreateNewWebRequest, which logs the path and sets the
 * method, the tenant and Authorization headers and the Accept type. They then write an optional
 * body, read the reply with GetResponse and pass it to SetResponse. Exceptions raised inside the
 * try block are not rethrown; they are passed to SetError. The HttpWebResponse is closed in
 * finally whether or not the reading succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WorkSpaceOnePublisher.Extensions;
using WorkSpaceOnePublisher.Models;

namespace WorkSpaceOnePublisher.Helpers
{
    internal class RestHelper
    {
        /// <summary>
        /// Supplies the tenant code and a per-URL Authorization value for every request built here.
        /// </summary>
        private readonly IWorkSpaceOneConnectionData _connectionData;

        internal RestHelper(IWorkSpaceOneConnectionData connectionData)
        {
            this._connectionData = connectionData;
        }


        /// <summary>
        /// Posts a byte array as the request body and waits for the reply. Null or empty data sends
        /// the POST with no body and skips the long-upload settings. The cancellation token is
        /// passed only to the body write; GetResponse is a blocking call.
        /// </summary>
        internal async Task<Response> UploadBlobWebRequestCall
        (Uri url, byte[] fileData, CancellationToken cancellationToken)
        {
            HttpWebResponse httpWebResponse = null;
            Response response = new Response();
            try
            {
                HttpMethod httpMethod = HttpMethod.Post;
                WebRequest request = this.CreateNewWebRequest(url, httpMethod, "application/json");
                if (fileData != null && fileData.Length > 0)
                {
                    request.ContentType = "application/json";
                    // ContentLength must be set before GetRequestStream. With HTTP/1.0 chosen in
                    // PrepareLargeFileRequest the body cannot be chunked, so the exact length is
                    // required.
                    request.ContentLength = fileData.Length;

                    this.PrepareLargeFileRequest(request);

                    using (Stream requestStream = request.GetRequestStream())
                    {
                        await requestStream.WriteAsync(fileData, 0, fileData.Length, cancellationToken);
                    }
                }

                httpWebResponse = (HttpWebResponse) request.GetResponse();
                response.SetResponse(httpWebResponse, httpMethod);
            }

            catch (WebException webEx)
            {
                response.SetError(webEx);
            }
            catch (Exception ex)
            {
                response.SetError(ex);
            }
            finally
            {
                httpWebResponse?.Close();
            }

            return response;
        }


        /// <summary>
        /// Sends an optional JSON body with the given method and returns either the parsed reply or
        /// the error details.
        /// </summary>
        internal Response JsonWebRequestCall(Uri url, HttpMethod httpMethod, string jsonData = null)
        {
            HttpWebResponse httpWebResponse = null;
            Response response = new Response();

            try
            {
                WebRequest request = this.CreateNewWebRequest(url, httpMethod, "application/json");
                if (!string.IsNullOrEmpty(jsonData))
                {
                    // The logger receives an indented copy of the body, and only when an
                    // HttpContent callback is attached. The request itself sends jsonData
                    // unchanged.
                    WorkSpaceOnePublisherLogger.Log.HttpContent?.Invoke(Utilities.FormatJsonString(jsonData), httpMethod);

                    request.ContentType = "application/json";
                    // Length is counted in UTF-8 bytes, matching the StreamWriter's default
                    // encoding, not in characters: {"a":"é"} is 9 characters but 10 bytes.
                    request.ContentLength = new UTF8Encoding().GetBytes(jsonData).Length;
                    using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                    {
                        writer.Write(jsonData);
                        writer.Flush();
                        writer.Close();
                    }

                }

                // A non-success status makes GetResponse throw WebException. That exception is
                // routed to SetError, so the error body is still captured.
                httpWebResponse = (HttpWebResponse)request.GetResponse();
                response.SetResponse(httpWebResponse, httpMethod);
            }
            catch (WebException webEx)
            {
                response.SetError(webEx);
            }
            catch (Exception ex)
            {
                response.SetError(ex);
            }
            finally
            {
                httpWebResponse?.Close();
            }

            return response;
        }

        private WebRequest CreateNewWebRequest(Uri url, HttpMethod httpMethod, string acceptType)
        {
            WorkSpaceOnePublisherLogger.Log.HttpRequest?.Invoke(url.AbsolutePath, httpMethod);

            WebRequest webRequest = WebRequest.CreateHttp(url);
            // HttpMethod.ToString gives the verb text, for example "POST" or "DELETE".
            webRequest.Method = httpMethod.ToString();

            // Headers are rebuilt for each request because the Authorization value is computed
            // from the URL being called.
            var headers = this.GetHeaders(url);

            if (headers != null)
            {
                foreach (KeyValuePair<string, string> pair in headers)
                {
                    this.SetHeader(webRequest, pair);
                }
            }

            if (!Utilities.IsNullOrEmpty(acceptType))
            {
                ((HttpWebRequest)webRequest).Accept = acceptType;
            }

            return webRequest;
        }

        /// <summary>
        /// Turns off keep-alive, removes the default request timeout so a long upload or a long
        /// wait for the reply is not cut off, and forces HTTP/1.0.
        /// </summary>
        private void PrepareLargeFileRequest(WebRequest rq)
        {
            ((HttpWebRequest)rq).KeepAlive = false;
            rq.Timeout = Timeout.Infinite;
            ((HttpWebRequest)rq).ProtocolVersion = HttpVersion.Version10;
        }

        private List<KeyValuePair<string, string>> GetHeaders(Uri url)
        {
            // The tenant id is sent as the aw-tenant-code header; the Authorization value comes
            // from the connection data for this exact URL.
            return new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("aw-tenant-code", this._connectionData.TenantId), 
                new KeyValuePair<string, string>("Authorization", this._connectionData.getAuthorizationHeader(url))};
        }

        private void SetHeader(WebRequest req, KeyValuePair<string, string> headerPair)
        {
            // Assigning through the indexer replaces any existing value for the same header name
            // rather than adding a second one.
            req.Headers[headerPair.Key] = headerPair.Value;
        }
    }
}
