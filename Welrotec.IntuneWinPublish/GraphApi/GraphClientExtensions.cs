/*
 * Sends raw POST and GET requests to arbitrary Graph URLs through the SDK client's own
 * authentication and HTTP providers. The three POST helpers differ only in how the body is
 * encoded. Every request goes through SendAsync, which authenticates the message and sends it. On
 * success it deserializes the body into T; otherwise it throws a ServiceException holding the
 * status code name and the raw response text.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Graph;
using Newtonsoft.Json;

namespace Welrotec.IntuneWinPublish.GraphApi
{
    internal static class GraphClientExtensions
    {
        public static async Task<T> PostByteAsync<T>(this IGraphServiceClient client, string requestUri, object requestBody)
        {
            // The object is serialized with Newtonsoft.Json and sent as UTF-8 bytes; the content
            // type is set by hand because ByteArrayContent carries none.
            var content = new ByteArrayContent(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(requestBody)));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            var requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri) { Content = content };
            return await SendAsync<T>(client, requestMessage);
        }

        public static async Task<T> PostStringAsync<T>(this IGraphServiceClient client, string requestUri, string requestBody)
        {
            // StringContent built from the string alone sends it as UTF-8 text/plain.
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri)
            {
                Content = new StringContent(requestBody)
            };
            return await SendAsync<T>(client, requestMessage);
        }

        public static async Task<T> PostJsonAsync<T>(this IGraphServiceClient client, string requestUri, string requestBody)
        {
            var content = new StringContent(requestBody, Encoding.UTF8, "application/json");
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri) { Content = content };

            return await SendAsync<T>(client, requestMessage);
        }

        private static async Task<T> SendAsync<T>(IBaseClient client, HttpRequestMessage requestMessage)
        {
            // The hand-built message gets its Authorization header from the client's
            // authentication provider before it is sent.
            await client.AuthenticationProvider.AuthenticateRequestAsync(requestMessage);

            var responseMessage = await client.HttpProvider.SendAsync(requestMessage);

            if (responseMessage.IsSuccessStatusCode)
            {
                var response = await responseMessage.Content.ReadAsStringAsync();
                // Deserialization uses the SDK's serializer rather than calling Newtonsoft.Json
                // directly.
                return client.HttpProvider.Serializer.DeserializeObject<T>(response);
            }
            else
            {
                // Code is the status enum name, e.g. "BadRequest" for 400, and Message is the
                // unparsed response body.
                var error = new Error
                {
                    Code = responseMessage.StatusCode.ToString(),
                    Message = await responseMessage.Content.ReadAsStringAsync()
                };

                throw new ServiceException(error);
            }
        }
        public static async Task<T> GetAsync<T>(this IGraphServiceClient client,string requestUri)
        {
            var requestMessage = new HttpRequestMessage(HttpMethod.Get, requestUri);
            return await SendAsync<T>(client, requestMessage);
        }
    }
}
