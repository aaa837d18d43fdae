// Stands in for the Dropbox API (api.dropboxapi.com, content.dropboxapi.com) and its authorize page (www.dropbox.com), over the
// folder {root}/dropbox: Dropbox path "/a/b" is {root}/dropbox/a/b. Only what DropBoxService calls, with the fields it sends
// (JSON bodies and the Dropbox-API-Arg header, as in its Request classes) and those it reads (its Response classes).
// list_folder gives the stand-in's PageSize entries a page, the rest from list_folder/continue with its cursor ("offset:path").
// Upload sessions are kept as files in {root}/.sessions/dropbox until finished.
using System.Text.Json.Nodes;

namespace CloudServer
{
    public class Dropbox
    {
        private readonly string folder, sessions, email;
        private readonly StandIn owner;
        private readonly SignIn signIn;

        public Dropbox(string folder, string sessions, SignIn signIn, string email, StandIn owner)
        {
            this.folder = folder;
            this.sessions = sessions;
            this.email = email;
            this.owner = owner;
            this.signIn = signIn;
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/www.dropbox.com/oauth2/authorize", (HttpRequest r) => signIn.Authorize(r));
            app.MapPost("/api.dropboxapi.com/oauth2/token", (HttpRequest r) => signIn.Token(r));
            var authorized = signIn.Filter(new JsonObject { ["error_summary"] = "invalid_access_token/" });
            var api = app.MapGroup("/api.dropboxapi.com/2").AddEndpointFilter(authorized);
            var content = app.MapGroup("/content.dropboxapi.com/2/files").AddEndpointFilter(authorized);

            // Real Dropbox names the root with an empty path and rejects "/". Here both reach the
            // root, because Under trims the slashes.
            api.MapPost("/files/list_folder", async (HttpRequest r) => List((string)(await Body(r))["path"], 0));
            api.MapPost("/files/list_folder/continue", async (HttpRequest r) =>
            {
                string cursor = (string)(await Body(r))["cursor"];
                int colon = cursor.IndexOf(':');
                return List(cursor.Substring(colon + 1), int.Parse(cursor.Substring(0, colon)));
            });
            api.MapPost("/files/create_folder_v2", async (HttpRequest r) =>
            {
                var dir = Local((await Body(r))["path"]);
                if (StandIn.Exists(dir))
                {
                    return Error("path/conflict/folder/");
                }
                Directory.CreateDirectory(dir);
                return StandIn.Json(new JsonObject { ["metadata"] = Metadata(dir) });
            });
            api.MapPost("/files/delete_v2", async (HttpRequest r) =>
            {
                var path = Local((await Body(r))["path"]);
                if (!StandIn.Exists(path))
                {
                    return Error("path_lookup/not_found/");
                }
                var metadata = Metadata(path);
                StandIn.Delete(path);
                return StandIn.Json(new JsonObject { ["metadata"] = metadata });
            });
            api.MapPost("/files/move_v2", async (HttpRequest r) =>
            {
                var body = await Body(r);
                string from = Local(body["from_path"]), to = Local(body["to_path"]);
                if (!StandIn.Exists(from))
                {
                    return Error("from_lookup/not_found/");
                }
                if (StandIn.Exists(to))
                {
                    return Error("to/conflict/");
                }
                StandIn.Move(from, to);
                return StandIn.Json(new JsonObject { ["metadata"] = Metadata(to) });
            });
            // Real get_current_account also returns account_id, name and more; this stub returns
            // only email.
            api.MapPost("/users/get_current_account", () => StandIn.Json(new JsonObject { ["email"] = email }));
            api.MapPost("/users/get_space_usage", () =>
            {
                var (used, limit) = StandIn.Space(folder);
                return StandIn.Json(new JsonObject { ["used"] = used, ["allocation"] = new JsonObject { [".tag"] = "individual", ["allocated"] = limit } });
            });

            content.MapPost("/download", async (HttpContext c) =>
            {
                var file = Local(Arg(c.Request)["path"]);
                if (!File.Exists(file))
                {
                    return Error("path/not_found/");
                }
                // Unlike Dropbox, this stub sends no Dropbox-API-Result header with the file's
                // metadata.
                await StandIn.SendFile(c, file);
                return Results.Empty;
            });
            content.MapPost("/upload", async (HttpRequest r) =>
            {
                var arg = Arg(r);
                string temp = sessions + Guid.NewGuid().ToString("N");
                // Real /upload refuses bodies over 150 MB; this stub accepts any size.
                await StandIn.Receive(r.Body, temp, 0);
                return Commit(temp, arg);
            });
            content.MapPost("/upload_session/start", async (HttpRequest r) =>
            {
                string id = Guid.NewGuid().ToString("N");
                await StandIn.Receive(r.Body, sessions + id, 0);
                return StandIn.Json(new JsonObject { ["session_id"] = id });
            });
            content.MapPost("/upload_session/append_v2", async (HttpRequest r) =>
            {
                return await Append(r, Arg(r)) ?? Results.Text("null", "application/json");
            });
            content.MapPost("/upload_session/finish", async (HttpRequest r) =>
            {
                var arg = Arg(r);
                return await Append(r, arg) ?? Commit(Session(arg), arg["commit"]);
            });
        }

        /// <summary>A page of the folder's entries from start on.</summary>
        private IResult List(string path, int start)
        {
            var dir = Local(path);
            if (!Directory.Exists(dir))
            {
                return Error("path/not_found/");
            }
            var all = new DirectoryInfo(dir).EnumerateFileSystemInfos().OrderBy(i => i.Name, StringComparer.Ordinal).ToList();
            int size = owner.PageSize;
            var entries = all.Skip(start).Take(size).Select(i => (JsonNode)Metadata(i.FullName));
            return StandIn.Json(new JsonObject { ["entries"] = new JsonArray(entries.ToArray()), ["cursor"] = $"{start + size}:{path}", ["has_more"] = start + size < all.Count });
        }

        private static async Task<JsonNode> Body(HttpRequest request) => await JsonNode.ParseAsync(request.Body);

        private static JsonNode Arg(HttpRequest request) => JsonNode.Parse(request.Headers["Dropbox-API-Arg"].ToString());

        /// <summary>
        /// Dropbox paths are case-insensitive, but here case follows the local file system.
        /// </summary>
        private string Local(JsonNode path) => StandIn.Under(folder, (string)path);

        private static IResult Error(string summary, JsonObject error = null)
        {
            return StandIn.Json(new JsonObject { ["error_summary"] = summary, ["error"] = error }, 409);
        }

        private JsonObject Metadata(string path)
        {
            // Real metadata also carries id, path_lower and path_display, and for files rev and
            // client_modified; this stub leaves them out.
            var metadata = new JsonObject { [".tag"] = Directory.Exists(path) ? "folder" : "file", ["name"] = Path.GetFileName(path) };
            if (File.Exists(path))
            {
                metadata["size"] = new FileInfo(path).Length;
                metadata["server_modified"] = StandIn.Time(File.GetLastWriteTime(path));
            }
            return metadata;
        }

        private string Session(JsonNode arg) => sessions + Path.GetFileName((string)arg["cursor"]["session_id"]);

        /// <summary>Appends the body to the session at the cursor's offset; an error when that can't be done, else null.</summary>
        private async Task<IResult> Append(HttpRequest request, JsonNode arg)
        {
            string file = Session(arg);
            long offset = (long)arg["cursor"]["offset"];
            if (!File.Exists(file))
            {
                return Error("not_found/");
            }
            long length = new FileInfo(file).Length;
            if (offset != length)
            {
                return Error("incorrect_offset/", new JsonObject { [".tag"] = "incorrect_offset", ["correct_offset"] = length });
            }
            await StandIn.Receive(request.Body, file, offset);
            return null;
        }

        /// <summary>Moves an uploaded file to commit's path (mode add, the default, refuses an existing one).</summary>
        private IResult Commit(string temp, JsonNode commit)
        {
            string file = Local(commit["path"]);
            if (StandIn.Exists(file) && (string)commit["mode"] != "overwrite")
            {
                File.Delete(temp);
                return Error("path/conflict/file/");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.Move(temp, file, true);
            return StandIn.Json(Metadata(file));
        }
    }
}
