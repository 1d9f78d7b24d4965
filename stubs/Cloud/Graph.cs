// Stand-in for Microsoft Graph v1.0 (https://graph.microsoft.com/v1.0) as the Intune library (001) and the UI's group
// list (006) call it: Intune mobile apps (create, patch, delete; @odata.type kept), their content versions and content
// files with the upload states (a plain local HTTP blob URL from Blob.cs to upload to), the file commit, app categories
// and the app's categories/$ref, app assignments, and groups, with paging (@odata.nextLink, $top). Bearer tokens are the
// ones the sign-in stand-in issued.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Stubs.Cloud
{
    public partial class CloudStandIn
    {
        const string GraphRoot = "https://" + GraphHost + "/v1.0/";

        /// <summary>The mobile apps by id.</summary>
        public Dictionary<string, StoredApp> Apps { get; } = new Dictionary<string, StoredApp>();

        public List<JObject> Categories { get; } = new List<JObject>();

        public List<JObject> Groups { get; } = new List<JObject>();

        /// <summary>Items per page when the request gives no $top (Graph's default for groups is 100).</summary>
        public int PageSize { get; set; } = 100;

        /// <summary>Leaves committed files in commitFilePending, as Intune does while it is still processing them.</summary>
        public bool CommitPending { get; set; }

        public string AddGroup(string displayName)
        {
            lock (_sync)
            {
                var id = Guid.NewGuid().ToString();
                Groups.Add(new JObject { ["id"] = id, ["displayName"] = displayName, ["securityEnabled"] = true, ["mailEnabled"] = false });
                return id;
            }
        }

        public string AddCategory(string displayName)
        {
            lock (_sync)
            {
                var id = Guid.NewGuid().ToString();
                Categories.Add(new JObject { ["@odata.type"] = "#microsoft.graph.mobileAppCategory", ["id"] = id, ["displayName"] = displayName });
                return id;
            }
        }

        Reply Graph(Request request)
        {
            // A token passes only if the sign-in handler issued it, and tokens are never dropped
            // from _tokens, so one stays valid here past its expires_on, unlike Graph, which
            // rejects an expired token with 401.
            if (!request.Headers.TryGetValue("Authorization", out var authorization)
                || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                || !_tokens.Contains(authorization.Substring(7).Trim()))
            {
                return GraphError(401, "InvalidAuthenticationToken", "Access token is empty or was not issued by the sign-in stand-in.");
            }

            var path = request.Path;
            var method = request.Method;
            Match m;
            if (path == "/v1.0/groups" && method == "GET")
            {
                return Page(request, Groups);
            }
            if (path == "/v1.0/deviceAppManagement/mobileAppCategories")
            {
                if (method == "GET")
                {
                    return Page(request, Categories);
                }
                if (method == "POST")
                {
                    var category = JObject.Parse(request.Text);
                    if (string.IsNullOrEmpty((string)category["displayName"]))
                    {
                        return GraphError(400, "BadRequest", "displayName is required.");
                    }
                    category["@odata.type"] = "#microsoft.graph.mobileAppCategory";
                    category["id"] = Guid.NewGuid().ToString();
                    category["lastModifiedDateTime"] = DateTime.UtcNow;
                    Categories.Add(category);
                    return Json(201, category);
                }
            }
            if (path == "/v1.0/deviceAppManagement/mobileApps" && method == "POST")
            {
                var json = JObject.Parse(request.Text);
                if (string.IsNullOrEmpty((string)json["@odata.type"]))
                {
                    return GraphError(400, "BadRequest", "An @odata.type naming a concrete mobile app type is required.");
                }
                json["id"] = Guid.NewGuid().ToString();
                json["createdDateTime"] = json["lastModifiedDateTime"] = DateTime.UtcNow;
                json["publishingState"] = "notPublished";
                var app = new StoredApp(json);
                Apps.Add(app.Id, app);
                return Json(201, json);
            }
            if (!(m = Regex.Match(path, "^/v1.0/deviceAppManagement/mobileApps/([^/]+)(/.*)?$")).Success)
            {
                return GraphError(400, "BadRequest", $"Resource not found for the segment in '{path}'.");
            }
            if (!Apps.TryGetValue(m.Groups[1].Value, out var found))
            {
                return GraphError(404, "ResourceNotFound", $"The mobile app '{m.Groups[1].Value}' does not exist.");
            }
            return MobileApp(request, found, m.Groups[2].Value);
        }

        Reply MobileApp(Request request, StoredApp app, string rest)
        {
            var method = request.Method;
            Match m;
            if (rest == "")
            {
                switch (method)
                {
                    case "GET":
                        return Json(200, app.Json);
                    case "DELETE":
                        Apps.Remove(app.Id);
                        return new Reply(204);
                    case "PATCH":
                        foreach (var property in JObject.Parse(request.Text).Properties().Where(p => p.Name != "@odata.type" && p.Name != "id"))
                        {
                            app.Json[property.Name] = property.Value;
                        }
                        app.Json["lastModifiedDateTime"] = DateTime.UtcNow;
                        return new Reply(204);
                }
            }
            if (rest == "/categories/$ref" && method == "POST")
            {
                var categoryId = ((string)JObject.Parse(request.Text)["@odata.id"] ?? "").Split('/').Last();
                if (!Categories.Any(c => (string)c["id"] == categoryId))
                {
                    return GraphError(404, "ResourceNotFound", $"The category '{categoryId}' does not exist.");
                }
                app.CategoryIds.Add(categoryId);
                return new Reply(204);
            }
            if (rest == "/assignments" && method == "POST")
            {
                var assignment = JObject.Parse(request.Text);
                if (assignment["target"] == null)
                {
                    return GraphError(400, "BadRequest", "An assignment needs a target.");
                }
                assignment["id"] = Guid.NewGuid().ToString();
                app.Assignments.Add(assignment);
                return Json(201, assignment);
            }
            var type = ((string)app.Json["@odata.type"]).TrimStart('#');
            if (!(m = Regex.Match(rest, "^/([^/]+)/contentVersions(?:/([^/]+)/files(?:/([^/]+)(/commit)?)?)?$")).Success || m.Groups[1].Value != type)
            {
                return GraphError(400, "BadRequest", $"Resource not found for the segment in '{request.Path}'.");
            }
            if (!m.Groups[2].Success && method == "POST")
            {
                app.ContentVersions++;
                return Json(201, new JObject { ["@odata.type"] = "#microsoft.graph.mobileAppContent", ["id"] = app.ContentVersions.ToString() });
            }
            if (!m.Groups[2].Success || int.TryParse(m.Groups[2].Value, out var version) == false || version < 1 || version > app.ContentVersions)
            {
                return GraphError(404, "ResourceNotFound", $"The content version '{m.Groups[2].Value}' does not exist.");
            }
            if (!m.Groups[3].Success && method == "POST")
            {
                var json = JObject.Parse(request.Text);
                var file = new StoredFile(m.Groups[2].Value, Guid.NewGuid().ToString());
                json["@odata.type"] = "#microsoft.graph.mobileAppContentFile";
                json["id"] = file.Id;
                json["createdDateTime"] = DateTime.UtcNow;
                json["isCommitted"] = false;
                // The file is answered with its storage URI already granted, whereas Intune first
                // reports azureStorageUriRequestPending and the client polls the file until the
                // state turns to success.
                json["uploadState"] = "azureStorageUriRequestSuccess";
                json["azureStorageUri"] = $"http://127.0.0.1:{Port}/standin/intune/{file.Id}.bin?sv=2018-03-28&sr=b&sp=rw&sig={Guid.NewGuid():N}";
                json["azureStorageUriExpirationDateTime"] = DateTime.UtcNow.AddHours(1);
                file.Json = json;
                app.Files.Add(file);
                return Json(201, json);
            }
            var stored = app.Files.FirstOrDefault(f => f.ContentVersionId == m.Groups[2].Value && f.Id == m.Groups[3].Value);
            if (stored == null)
            {
                return GraphError(404, "ResourceNotFound", $"The file '{m.Groups[3].Value}' does not exist.");
            }
            if (!m.Groups[4].Success && method == "GET")
            {
                return Json(200, stored.Json);
            }
            if (m.Groups[4].Success && method == "POST")
            {
                stored.EncryptionInfo = JObject.Parse(request.Text)["fileEncryptionInfo"] as JObject;
                if (stored.EncryptionInfo == null)
                {
                    return GraphError(400, "BadRequest", "fileEncryptionInfo is required.");
                }
                // Intune accepts the upload when it is whole and its HMAC-SHA256 (the first 32 bytes, over the rest) is the committed mac.
                var content = stored.Content;
                var complete = content != null && content.LongLength == (long?)stored.Json["sizeEncrypted"] && content.Length > 32
                    && new HMACSHA256(Convert.FromBase64String((string)stored.EncryptionInfo["macKey"])).ComputeHash(content, 32, content.Length - 32)
                        .SequenceEqual(Convert.FromBase64String((string)stored.EncryptionInfo["mac"]));
                // The state is settled at once, or with CommitPending stays commitFilePending for
                // good, whereas Intune moves a pending file on to success or failure by itself.
                stored.Json["uploadState"] = CommitPending ? "commitFilePending" : complete ? "commitFileSuccess" : "commitFileFailed";
                stored.Json["isCommitted"] = complete;
                return new Reply(200);
            }
            return GraphError(405, "BadRequest", $"{method} is not served for '{request.Path}'.");
        }

        Reply Page(Request request, List<JObject> items)
        {
            // Query options other than $top and $skiptoken, such as $filter, $select or $orderby,
            // are ignored here, whereas Graph applies them.
            var top = request.Query.TryGetValue("$top", out var t) ? int.Parse(t) : PageSize;
            var skip = request.Query.TryGetValue("$skiptoken", out var s) ? int.Parse(s) : 0;
            var page = new JObject
            {
                ["@odata.context"] = GraphRoot + "$metadata#" + request.Path.Substring("/v1.0/".Length),
                ["value"] = new JArray(items.Skip(skip).Take(top))
            };
            if (skip + top < items.Count)
            {
                // The skiptoken is a plain item offset here: with $top=100 and 250 groups the
                // nextLinks carry 100 and then 200, and the page from 200 has none; Graph's
                // skiptoken is an opaque string, so a client must follow nextLink as given.
                page["@odata.nextLink"] = $"{GraphRoot}{request.Path.Substring("/v1.0/".Length)}?$top={top}&$skiptoken={skip + top}";
            }
            return Json(200, page);
        }

        static Reply GraphError(int status, string code, string message)
        {
            return Json(status, new JObject
            {
                ["error"] = new JObject
                {
                    ["code"] = code,
                    ["message"] = message,
                    ["innerError"] = new JObject { ["request-id"] = Guid.NewGuid().ToString(), ["date"] = DateTime.UtcNow }
                }
            });
        }
    }

    /// <summary>A mobile app as the Graph stand-in keeps it.</summary>
    public class StoredApp
    {
        public StoredApp(JObject json)
        {
            Json = json;
        }

        public string Id => (string)Json["id"];

        /// <summary>The app's JSON as created and patched.</summary>
        public JObject Json { get; }

        public int ContentVersions { get; set; }

        public List<StoredFile> Files { get; } = new List<StoredFile>();

        public List<string> CategoryIds { get; } = new List<string>();

        public List<JObject> Assignments { get; } = new List<JObject>();
    }

    /// <summary>A content file: its Graph entry, the blocks put to its blob URL, the block list, the committed bytes and encryption info.</summary>
    public class StoredFile
    {
        public StoredFile(string contentVersionId, string id)
        {
            ContentVersionId = contentVersionId;
            Id = id;
        }

        public string ContentVersionId { get; }

        public string Id { get; }

        public JObject Json { get; set; }

        public Dictionary<string, byte[]> Blocks { get; } = new Dictionary<string, byte[]>();

        /// <summary>The block ids of the last Put Block List.</summary>
        public List<string> BlockIds { get; set; }

        /// <summary>The blob's bytes after Put Block List.</summary>
        public byte[] Content { get; set; }

        public JObject EncryptionInfo { get; set; }
    }
}
