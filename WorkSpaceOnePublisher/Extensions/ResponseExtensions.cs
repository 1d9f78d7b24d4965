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
            var resp2 = (Response) resp;
            using (Stream dataStream = response.GetResponseStream())
            {
                using (StreamReader reader = new StreamReader(dataStream))
                {
                    string responseText = reader.ReadToEnd();
                    if (responseText.TrimStart().StartsWith("<"))
                    {
                        resp2.XmlData = XDocument.Parse(responseText, LoadOptions.None);
                    }
                    else
                    {
                        resp2.JsonData = responseText;
                    }
                    
                }
            }

            resp2.StatusCode = response.StatusCode;
            resp2.IsSuccess = true;
        }

        public static void SetError(this IWorkSpaceOneResponse resp, Exception ex) 
        {
            var resp2 = (Response)resp;
            if (ex is WebException webEx)
            {
                if (webEx.Status == WebExceptionStatus.ConnectionClosed || webEx.Response == null) // API or Site does not exist or did not answer
                {
                    resp2.Error.Message = webEx.Message;
                    resp2.Error.Exception = webEx;
                    resp2.Error.Data = webEx.Data;
                    resp2.IsSuccess = false;
                    resp2.StatusCode = webEx.Response == null ? HttpStatusCode.Unused : ((HttpWebResponse)webEx.Response).StatusCode;
                    return;
                }

                try
                {
                    using (StreamReader sr = new StreamReader(webEx.Response.GetResponseStream()))
                    {
                        string responseText = sr.ReadToEnd();
                        if (responseText.TrimStart().StartsWith("<"))
                        {
                            try
                            {
                                resp2.XmlData = XDocument.Parse(responseText, LoadOptions.None);
                            }
                            catch
                            {
                                resp2.JsonData = responseText;
                            }
                        }
                        else
                        {
                            resp2.JsonData = responseText;
                        }
                    }

                    resp2.StatusCode = webEx.Response == null ? HttpStatusCode.Unused : ((HttpWebResponse)webEx.Response).StatusCode;
                    resp2.Error.Message = webEx.Message;
                    resp2.Error.Exception = webEx;
                    resp2.Error.Data = webEx.Data;
                    resp2.IsSuccess = false;
                }
                catch (Exception e)
                {
                    resp2.Error.Message = e.Message;
                    resp2.Error.Exception = e;
                    resp2.Error.Data = e.Data;
                    resp2.IsSuccess = false;
                }
            }
            else
            {
                resp2.Error.Message = ex.Message;
                resp2.Error.Exception = ex;
                resp2.Error.Data = ex.Data;
                resp2.IsSuccess = false;
            }
        }

        public static async Task SetErrorAsync(this IWorkSpaceOneResponse resp, HttpResponseMessage response)
        {
            var resp2 = (Response)resp;
            resp2.JsonData = null;
            if (response.Content != null)
            {
                resp2.JsonData = await response.Content.ReadAsStringAsync();
            }
            resp2.StatusCode = response.StatusCode;
            resp2.Error.Message = response.ReasonPhrase;
            resp2.Error.Exception = null;
            resp2.Error.Data = null;
            resp2.IsSuccess = false;
        }
 
    }
}
