/*
 * Serializes an object to UTF-8 JSON bytes once, at construction, gzipping them when asked.
 * Headers are set to match those bytes: Content-Encoding gzip is added only when the body really
 * was compressed.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace Welrotec.SVM.Patch.Daemon
{
    /// <summary> A JSON request body, gzipped when asked and compression is not disabled </summary>
    internal class JsonContent : ByteArrayContent
    {
        /// <summary>
        /// A process-wide switch read at construction, so changing it affects only content built
        /// afterwards.
        /// </summary>
        public static bool DisableCompression { get; set; }

        public JsonContent(object data, DataCompression compress)
            : base(Encode(data, Zipped(compress)))
        {
            Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            if (Zipped(compress))
                Headers.ContentEncoding.Add("gzip");
        }

        static bool Zipped(DataCompression compress) => compress == DataCompression.GZip && !DisableCompression;

        static byte[] Encode(object data, bool gzip)
        {
            var json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
            if (!gzip)
                return json;
            using (var ms = new MemoryStream())
            {
                // The GZipStream is disposed before ToArray so its final block is flushed into the
                // memory stream; reading earlier would give truncated data.
                using (var gz = new GZipStream(ms, CompressionMode.Compress))
                    gz.Write(json, 0, json.Length);
                return ms.ToArray();
            }
        }
    }
}
