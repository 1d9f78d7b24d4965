// Stand-in for Azure blob storage as WindowsAzure.Storage 9.3.3 writes a block blob: Put Block and Put Block List on the
// plain local HTTP blob URL (http://127.0.0.1:PORT/standin/intune/{fileId}.bin?sv=…&sig=…) that the Graph stand-in hands
// out for a content file. The committed bytes land on that file (StoredFile.Content).
using System;
using System.Linq;
using System.Xml.Linq;

namespace Stubs.Cloud
{
    public partial class CloudStandIn
    {
        Reply Blob(Request request)
        {
            var fileId = request.Path.StartsWith("/standin/intune/") ? System.IO.Path.GetFileNameWithoutExtension(request.Path) : null;
            var file = Apps.Values.SelectMany(a => a.Files).FirstOrDefault(f => f.Id == fileId);
            if (file == null)
            {
                return StorageError(404, "BlobNotFound", "The specified blob does not exist.");
            }
            request.Query.TryGetValue("comp", out var comp);
            if (request.Method == "PUT" && comp == "block")
            {
                if (request.Body.Length == 0)
                {
                    // Azure refuses an empty block.
                    return StorageError(400, "InvalidHeaderValue", "The value for one of the HTTP headers is not in the correct format.");
                }
                // The SAS query (sig and the rest) is never checked, whereas Azure refuses a
                // request whose signature does not match.
                file.Blocks[request.Query["blockid"]] = request.Body;
                return Created();
            }
            if (request.Method == "PUT" && comp == "blocklist")
            {
                var ids = XDocument.Parse(request.Text).Root.Elements().Select(e => e.Value).ToList();
                if (ids.Any(id => !file.Blocks.ContainsKey(id)))
                {
                    return StorageError(400, "InvalidBlockList", "The specified block list is invalid.");
                }
                file.Content = ids.SelectMany(id => file.Blocks[id]).ToArray();
                // Blocks left out of the list stay stored here, while Azure discards uncommitted
                // blocks on Put Block List.
                file.BlockIds = ids;
                return Created();
            }
            return StorageError(400, "InvalidQueryParameterValue", "Only Put Block and Put Block List are served.");
        }

        static Reply Created()
        {
            var reply = new Reply(201);
            reply.Headers["ETag"] = "\"0x" + DateTime.UtcNow.Ticks.ToString("X") + "\"";
            reply.Headers["Last-Modified"] = DateTime.UtcNow.ToString("R");
            reply.Headers["x-ms-request-id"] = Guid.NewGuid().ToString();
            reply.Headers["x-ms-version"] = "2018-03-28";
            reply.Headers["x-ms-request-server-encrypted"] = "true";
            return reply;
        }

        static Reply StorageError(int status, string code, string message)
        {
            return new Reply(status, "application/xml", new XDocument(new XElement("Error", new XElement("Code", code), new XElement("Message", message))).ToString());
        }
    }
}
