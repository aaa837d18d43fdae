// Stands in for Wing FTP Server's web client (the maker's own product, not to be had here) over the folder {root}/wingweb, the
// home of its one user (--user, --password). Only the pages WingWebService calls, answering in the shape it parses: a login
// that sets the session cookie UID, the dir.html listing XML (alldata/dirdata/rowdata), chdir, mkdir, rmdir, rename,
// download with Range, multipart upload (from an offset with Range) and logout; "session expired" for an unknown session.
using System.Collections.Concurrent;
using System.Globalization;
using System.Xml.Linq;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace CloudServer
{
    public class WingWeb
    {
        private const string Done = "Operation successful!";
        private readonly string folder, user, password;
        private readonly ConcurrentDictionary<string, string> sessions = new ConcurrentDictionary<string, string>();

        public WingWeb(string folder, string user, string password)
        {
            this.folder = folder;
            this.user = user;
            this.password = password;
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/loginok.html", (HttpContext c) =>
            {
                if (c.Request.Query["username"] != user || c.Request.Query["password"] != password)
                {
                    return Results.Content("<html><body>Login failed: username and password do not match</body></html>", "text/html");
                }
                string uid = Guid.NewGuid().ToString("N");
                sessions[uid] = "/";
                c.Response.Cookies.Append("UID", uid);
                return Results.Content("<html><script>location.href='main.html';</script></html>", "text/html");
            });
            app.MapGet("/dir.html", (HttpContext c) => Session(c, (q, cwd) =>
            {
                string dir = Local(cwd, q["nowpath"]);
                if (!Directory.Exists(dir))
                {
                    return "Directory not found!";
                }
                var rows = new DirectoryInfo(dir).EnumerateFileSystemInfos().Select(i => new XElement("rowdata",
                    new XElement("name", Uri.EscapeDataString(i.Name)),
                    new XElement("date", i.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                    new XElement("md5", ""),
                    new XElement("dir", i is DirectoryInfo ? 1 : 0),
                    new XElement("size", i is FileInfo f ? f.Length : 0)));
                return new XElement("alldata", new XElement("dirdata", rows)).ToString();
            }));
            app.MapGet("/chdir.html", (HttpContext c) => Session(c, (q, cwd) =>
            {
                string dir = Local(cwd, q["dir"]);
                if (!Directory.Exists(dir))
                {
                    return "Directory not found!";
                }
                string rel = Path.GetRelativePath(folder, dir);
                sessions[c.Request.Cookies["UID"]] = rel == "." ? "/" : "/" + rel + "/";
                return Done;
            }));
            app.MapGet("/mkdir.html", (HttpContext c) => Session(c, (q, cwd) =>
            {
                string dir = Local(cwd, q["nowpath"], q["dir"]);
                if (StandIn.Exists(dir))
                {
                    return "Directory already exists!";
                }
                Directory.CreateDirectory(dir);
                return Done;
            }));
            app.MapGet("/rmdir.html", (HttpContext c) => Session(c, (q, cwd) =>
            {
                string path = Local(cwd, q["nowpath"], q["dir"]);
                if (q["isdir"] == "1" ? !Directory.Exists(path) : !File.Exists(path))
                {
                    return "File not found!";
                }
                StandIn.Delete(path);
                return Done;
            }));
            app.MapGet("/rename.html", (HttpContext c) => Session(c, (q, cwd) =>
            {
                string from = Local(cwd, q["oldname"]), to = Local(cwd, q["newname"]);
                if (!StandIn.Exists(from) || StandIn.Exists(to))
                {
                    return "Rename failed!\n";
                }
                StandIn.Move(from, to);
                return Done + "\n";
            }));
            app.MapGet("/main.html", async (HttpContext c) =>
            {
                string file = LoggedIn(c, out string cwd) ? Local(cwd, c.Request.Query["nowpath"], c.Request.Query["filename"]) : null;
                if (file == null || !c.Request.Query.ContainsKey("download"))
                {
                    return Results.StatusCode(403);
                }
                if (!File.Exists(file))
                {
                    return Results.NotFound();
                }
                await StandIn.SendFile(c, file);
                return Results.Empty;
            });
            app.MapPost("/uploadok.html", async (HttpContext c) =>
            {
                if (!LoggedIn(c, out string cwd))
                {
                    return Results.StatusCode(403);
                }
                var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(c.Request.ContentType).Boundary).Value, c.Request.Body);
                for (var section = await reader.ReadNextSectionAsync(); section != null; section = await reader.ReadNextSectionAsync())
                {
                    var disposition = ContentDispositionHeaderValue.Parse(section.ContentDisposition);
                    if (disposition.FileName.HasValue)
                    {
                        await StandIn.Receive(section.Body, Local(cwd, c.Request.Query["nowpath"], HeaderUtilities.RemoveQuotes(disposition.FileName).Value), StandIn.Offset(c.Request));
                    }
                }
                return Results.Text(Done);
            });
            app.MapGet("/logout.html", (HttpContext c) =>
            {
                sessions.TryRemove(c.Request.Cookies["UID"] ?? "", out _);
                return Results.Text(Done);
            });
        }

        /// <summary>Runs a page for a logged-in session (its query and current dir); "session expired" for any other.</summary>
        private IResult Session(HttpContext c, Func<IQueryCollection, string, string> page)
        {
            return Results.Text(LoggedIn(c, out string cwd) ? page(c.Request.Query, cwd) : "session expired");
        }

        /// <summary>Whether the request's UID cookie is a logged-in session; its current dir.</summary>
        private bool LoggedIn(HttpContext c, out string cwd) => sessions.TryGetValue(c.Request.Cookies["UID"] ?? "", out cwd);

        /// <summary>The full path of the last of paths given absolute or relative to the one before, from the user's home.</summary>
        private string Local(params string[] paths)
        {
            return StandIn.Under(folder, paths.Aggregate("/", (dir, path) => (path ?? "").StartsWith("/") ? path : dir.TrimEnd('/') + "/" + path));
        }
    }
}
