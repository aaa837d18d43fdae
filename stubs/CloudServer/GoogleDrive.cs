// Stands in for the Google Drive API v3 (www.googleapis.com) and Google's authorize page and token endpoint (accounts.google.com,
// oauth2.googleapis.com), over the folder {root}/googledrive: My Drive is its folder "My Drive" (no shared drives:
// the app's root list never shows them). Only what GoogleDriveService calls, with the fields it sends and reads (its Request/Response classes).
// A file's id is its path (base64url), so it stays the same for a path; "root" is My Drive. Listing understands the queries the
// client sends ("'id' in parents and trashed = false"; "sharedWithMe = true", which finds nothing here) and pages with
// pageToken. Resumable uploads keep their bytes in {root}/.sessions/googledrive until the last chunk.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CloudServer
{
    public class GoogleDrive
    {
        private const string FolderType = "application/vnd.google-apps.folder";
        private const string MyDrive = "My Drive";
        private readonly string folder, sessions, email;
        private readonly StandIn owner;
        private readonly ConcurrentDictionary<string, string> uploads = new ConcurrentDictionary<string, string>();
        private readonly SignIn signIn;

        public GoogleDrive(string folder, string sessions, SignIn signIn, string email, StandIn owner)
        {
            this.folder = folder;
            this.sessions = sessions;
            this.email = email;
            this.owner = owner;
            this.signIn = signIn;
            Directory.CreateDirectory(folder + MyDrive);
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/accounts.google.com/o/oauth2/v2/auth", (HttpRequest r) => signIn.Authorize(r));
            app.MapPost("/oauth2.googleapis.com/token", (HttpRequest r) => signIn.Token(r));
            var authorized = signIn.Filter(new JsonObject { ["error"] = new JsonObject { ["code"] = 401, ["message"] = "Invalid Credentials" } });
            var drive = app.MapGroup("/www.googleapis.com/drive/v3").AddEndpointFilter(authorized);
            var upload = app.MapGroup("/www.googleapis.com/upload/drive/v3/files");

            drive.MapGet("/files", (HttpRequest r) => List(r));
            drive.MapPost("/files", async (HttpRequest r) =>
            {
                string path = NewChild(await JsonNode.ParseAsync(r.Body));
                if (path == null)
                {
                    return NotFound();
                }
                // Always makes a folder, whatever mimeType the body carries; the real API makes a
                // folder only when mimeType is the folder type, and otherwise makes a file with
                // metadata only.
                Directory.CreateDirectory(path);
                return StandIn.Json(Item(path));
            });
            drive.MapPatch("/files/{id}", async (string id, HttpRequest r) =>
            {
                string from = Local(id);
                if (!StandIn.Exists(from))
                {
                    return NotFound();
                }
                // A rename changes the item's id here, because the id is the path; on Google Drive
                // a rename keeps the file's id.
                string to = StandIn.Under(Path.GetDirectoryName(from), (string)(await JsonNode.ParseAsync(r.Body))["name"]);
                if (to != from)
                {
                    // Google Drive allows two items with the same name in one folder; here a
                    // rename onto an existing name answers 409.
                    if (StandIn.Exists(to))
                    {
                        return Results.Conflict();
                    }
                    StandIn.Move(from, to);
                }
                return StandIn.Json(Item(to));
            });
            drive.MapDelete("/files/{id}", (string id) => Remove(Local(id)));
            drive.MapGet("/files/{id}", async (string id, HttpContext c) =>
            {
                string path = Local(id);
                if (!StandIn.Exists(path))
                {
                    return NotFound();
                }
                // The content is sent without alt=media, and a folder gives 403; the real API
                // returns the metadata of a file or folder for this call unless alt=media is asked
                // for.
                if (!File.Exists(path))
                {
                    return Results.StatusCode(403);
                }
                await StandIn.SendFile(c, path);
                return Results.Empty;
            });
            drive.MapGet("/about", () =>
            {
                var (used, limit) = StandIn.Space(folder);
                return StandIn.Json(new JsonObject
                {
                    ["user"] = new JsonObject { ["emailAddress"] = email },
                    ["storageQuota"] = new JsonObject { ["limit"] = limit, ["usage"] = used }
                });
            });

            // Resumable upload: POST (a new file: name, parents) or PATCH files/{id} (new content) opens a session whose URL is in
            // Location; PUTs to it bring the bytes, in chunks with Content-Range; 308 and Range while the file is incomplete.
            upload.MapPost("", async (HttpRequest r, HttpResponse response) =>
            {
                string path = NewChild(await JsonNode.ParseAsync(r.Body));
                return path == null ? NotFound() : Session(response, path);
            }).AddEndpointFilter(authorized);
            upload.MapPatch("/{id}", (string id, HttpResponse response) => File.Exists(Local(id)) ? Session(response, Local(id)) : NotFound()).AddEndpointFilter(authorized);
            upload.MapPut("", async (HttpContext c) =>
            {
                string id = c.Request.Query["upload_id"];
                if (id == null || !uploads.TryGetValue(id, out string target))
                {
                    return NotFound();
                }
                string temp = sessions + id;
                long have = File.Exists(temp) ? new FileInfo(temp).Length : 0;
                var range = Regex.Match(c.Request.Headers.ContentRange.ToString(), @"^bytes (\d+)-\d+/(\d+)$");
                long start = range.Success ? long.Parse(range.Groups[1].Value) : 0;
                if ((!range.Success && have > 0 && c.Request.ContentLength == 0) || start > have)
                {
                    return Incomplete(c.Response, have);
                }
                have = await StandIn.Receive(c.Request.Body, temp, start);
                if (range.Success && have < long.Parse(range.Groups[2].Value))
                {
                    return Incomplete(c.Response, have);
                }
                File.Move(temp, target, true);
                uploads.TryRemove(id, out _);
                return StandIn.Json(Item(target));
            });
        }

        /// <summary>The path of a new item (a body with name and parents), or null when its parent is not there.</summary>
        private string NewChild(JsonNode body)
        {
            string parent = Local((string)body["parents"][0]);
            return Directory.Exists(parent) ? StandIn.Under(parent, (string)body["name"]) : null;
        }

        private string Id(string path)
        {
            string rel = Path.GetRelativePath(folder, path);
            return rel == MyDrive ? "root" : Base64Url.EncodeToString(Encoding.UTF8.GetBytes(rel));
        }

        /// <summary>The path of an id; one that no path has gives a path that doesn't exist.</summary>
        private string Local(string id)
        {
            try
            {
                return StandIn.Under(folder, id == "root" ? MyDrive : Encoding.UTF8.GetString(Base64Url.DecodeFromChars(id)));
            }
            catch (FormatException)
            {
                return folder + "\0";
            }
        }

        private JsonObject Item(string path)
        {
            var info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
            var item = new JsonObject
            {
                ["id"] = Id(path),
                ["name"] = info.Name,
                ["mimeType"] = info is DirectoryInfo ? FolderType : "application/octet-stream",
                ["modifiedTime"] = StandIn.Time(info.LastWriteTime),
                ["createdTime"] = StandIn.Time(info.CreationTime),
                ["viewedByMeTime"] = StandIn.Time(info.LastAccessTime)
            };
            if (info is FileInfo file)
            {
                item["size"] = file.Length;
            }
            return item;
        }

        private IResult List(HttpRequest request)
        {
            var parent = Regex.Match(request.Query["q"].ToString(), @"'([^']*)' in parents");
            string dir = parent.Success ? Local(parent.Groups[1].Value) : null;
            if (parent.Success && !Directory.Exists(dir))
            {
                return NotFound();
            }
            // A q without "'id' in parents" (such as "sharedWithMe = true") lists nothing, where
            // Google Drive would search all of the user's files.
            var all = dir == null ? new List<FileSystemInfo>() : new DirectoryInfo(dir).EnumerateFileSystemInfos().OrderBy(i => i.Name, StringComparer.Ordinal).ToList();
            int start = int.TryParse(request.Query["pageToken"], out int token) ? token : 0;
            // The request's pageSize is ignored, and the page token is a plain offset: with a size
            // of 100, token "100" gives items 100 to 199 and, if more remain, nextPageToken "200".
            int size = owner.PageSize;
            var answer = new JsonObject { ["files"] = new JsonArray(all.Skip(start).Take(size).Select(i => (JsonNode)Item(i.FullName)).ToArray()) };
            if (start + size < all.Count)
            {
                answer["nextPageToken"] = (start + size).ToString();
            }
            return StandIn.Json(answer);
        }

        private IResult Session(HttpResponse response, string target)
        {
            string id = Guid.NewGuid().ToString("N");
            uploads[id] = target;
            response.Headers.Location = "https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&upload_id=" + id;
            return Results.Ok();
        }

        private static IResult Incomplete(HttpResponse response, long have)
        {
            if (have > 0)
            {
                response.Headers["Range"] = $"bytes=0-{have - 1}";
            }
            return Results.StatusCode(308);
        }

        private static IResult Remove(string path)
        {
            if (!StandIn.Exists(path))
            {
                return NotFound();
            }
            StandIn.Delete(path);
            return Results.NoContent();
        }

        private static IResult NotFound() => StandIn.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = 404, ["message"] = "File not found." } }, 404);
    }
}
