/*
 * Extensions for replies from the SVM server. One decodes a JSON body and decompresses it when the
 * reply is marked gzip. The other turns any non-success status into an SvmApiException, first
 * reading a 410 body to log the version the server requires.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Welrotec.SVM.Patch.Daemon.Serialization;

namespace Welrotec.SVM.Patch.Daemon.HttpClientExtensions
{
    internal static class HttpResponseMessageExtensions
    {
        /// <summary> Reads a JSON reply, gzipped or plain </summary>
        public static async Task<T> ReadObjectAsync<T>(this HttpResponseMessage response)
        {
            Stream stream = await response.Content.ReadAsStreamAsync();
            if (response.Content.Headers.ContentEncoding.Contains("gzip"))
                stream = new GZipStream(stream, CompressionMode.Decompress);
            // Disposing the reader also disposes the underlying stream, including a GZipStream
            // wrapped around it.
            using (var reader = new StreamReader(stream))
                return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync());
        }

        /// <summary> Throws SvmApiException unless the reply is a success; a 410 Gone names the daemon version the server requires </summary>
        public static async Task VerifyStatus(this HttpResponseMessage response, string url)
        {
            if (response.IsSuccessStatusCode)
                return;
            if (response.StatusCode == HttpStatusCode.Gone)
            {
                // The 410 body is read only for logging, and the exception below is still thrown.
                // A null RequiresVersion logs null.
                var gone = await response.ReadObjectAsync<GoneResponse>();
                DaemonLogger.Log.DaemonObsolete(gone.RequiresVersion?.ToString());
            }
            throw new SvmApiException($"{(int)response.StatusCode} {response.ReasonPhrase} from {url}");
        }
    }
}
