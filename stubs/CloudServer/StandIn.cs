// Stands in for the servers behind three of the app's protocols, which can't be had here: the Dropbox API and the Google Drive API
// (each behind a sign-in service, see SignIn.cs) and Wing FTP Server's web client. One program on 127.0.0.1 serves them all, each
// over a folder of its own under --root, doing the real work on real files. Written from the calls the core makes
// (DropBoxService, GoogleDriveService, WingWebService and their Request/Response classes) and the fields it reads.
// The core sends its requests for https://{fixed host}/{path} here as {address}/{fixed host}/{path} when its setting
// CloudServerAddress holds this program's address; WingWeb entries name this program's host and port directly.
//   dotnet run --project stubs/CloudServer -- --port 8090 --root DIR [--user NAME --password PASS]
using System.Text.Json.Nodes;

namespace CloudServer
{
    public sealed class StandIn : IDisposable
    {
        private readonly WebApplication app;
        private readonly SignIn[] signIns;

        /// <summary>The base address the core's CloudServerAddress setting takes, e.g. http://127.0.0.1:8090</summary>
        public string Address { get; }
        public int Port => new Uri(Address).Port;

        /// <summary>Google Drive's files list and Dropbox's list_folder give at most this many entries a page.</summary>
        public int PageSize { get; set; } = 100;

        public static void Main(string[] args)
        {
            string Arg(string name, string otherwise) => Array.IndexOf(args, name) is int i && i >= 0 && i + 1 < args.Length ? args[i + 1] : otherwise;
            using var standIn = Start(int.Parse(Arg("--port", "8090")), Arg("--root", "cloud"), Arg("--user", "user"), Arg("--password", "secret"));
            Console.WriteLine($"Serving Dropbox, Google Drive and Wing FTP Server's web client at {standIn.Address}; Ctrl+C stops.");
            standIn.app.WaitForShutdown();
        }

        /// <summary>Starts serving on 127.0.0.1:port (0: a free port) over the folder root; user and password sign in to WingWeb.</summary>
        public static StandIn Start(int port, string root, string user = "user", string password = "secret")
        {
            return new StandIn(port, Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + "/", user, password);
        }

        private StandIn(int port, string root, string user, string password)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseKestrel(o => o.Limits.MaxRequestBodySize = null).UseUrls($"http://127.0.0.1:{port}");
            app = builder.Build();
            string email = user + "@localhost";
            signIns = new[] { new SignIn(root + ".dropbox-tokens"), new SignIn(root + ".googledrive-tokens") };
            new Dropbox(Folder(root, "dropbox"), Folder(root, ".sessions/dropbox"), signIns[0], email, this).Map(app);
            new GoogleDrive(Folder(root, "googledrive"), Folder(root, ".sessions/googledrive"), signIns[1], email, this).Map(app);
            new WingWeb(Folder(root, "wingweb"), user, password).Map(app);
            app.StartAsync().GetAwaiter().GetResult();
            Address = app.Urls.First();
        }

        /// <summary>Ends every access token given so far, as their time running out would.</summary>
        public void ExpireTokens()
        {
            foreach (var signIn in signIns)
            {
                signIn.ExpireAccessTokens();
            }
        }

        public void Dispose()
        {
            app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)app).Dispose();
        }

        private static string Folder(string root, string name)
        {
            return Directory.CreateDirectory(root + name).FullName + "/";
        }

        // Shared by the three services.

        /// <summary>The full path of rel (a service's path, '/' separated) inside folder; none outside it.</summary>
        public static string Under(string folder, string rel)
        {
            folder = Path.TrimEndingDirectorySeparator(folder) + "/";
            string full = Path.GetFullPath(Path.Combine(folder, (rel ?? "").Trim('/')));
            if (!(full + "/").StartsWith(folder))
            {
                throw new UnauthorizedAccessException(rel);
            }
            return full;
        }

        public static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

        public static void Move(string from, string to)
        {
            if (Directory.Exists(from))
            {
                Directory.Move(from, to);
            }
            else
            {
                File.Move(from, to);
            }
        }

        public static void Delete(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else
            {
                File.Delete(path);
            }
        }

        /// <summary>Bytes used under folder, and that plus the disk's free space.</summary>
        public static (long Used, long Limit) Space(string folder)
        {
            long used = new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            // The "allocated" limit here is the used bytes plus the disk's free space, not an
            // account quota as with Dropbox or Google Drive.
            return (used, used + new DriveInfo(folder).AvailableFreeSpace);
        }

        /// <summary>Where a "Range: bytes=N-" header starts, or 0.</summary>
        public static long Offset(HttpRequest request)
        {
            string range = request.Headers.Range.ToString();
            // Only "bytes=N-" is read: other forms such as "bytes=N-M" still send from N (or from
            // 0) to the end, unlike HTTP servers, which honour the given range.
            return range.StartsWith("bytes=") ? long.Parse(range.Substring(6, range.IndexOf('-') - 6)) : 0;
        }

        /// <summary>Sends a file, from the offset a "Range: bytes=N-" header asks for (206), or whole (200).</summary>
        public static async Task SendFile(HttpContext c, string file)
        {
            long offset = Offset(c.Request);
            using var stream = File.OpenRead(file);
            if (offset > stream.Length)
            {
                c.Response.StatusCode = StatusCodes.Status416RangeNotSatisfiable;
                return;
            }
            if (c.Request.Headers.Range.Count > 0)
            {
                c.Response.StatusCode = StatusCodes.Status206PartialContent;
                c.Response.Headers.ContentRange = $"bytes {offset}-{stream.Length - 1}/{stream.Length}";
            }
            c.Response.ContentLength = stream.Length - offset;
            stream.Seek(offset, SeekOrigin.Begin);
            await stream.CopyToAsync(c.Response.Body);
        }

        /// <summary>Writes the request body to file from offset, keeping what was before it.</summary>
        public static async Task<long> Receive(Stream body, string file, long offset)
        {
            using var stream = new FileStream(file, FileMode.OpenOrCreate);
            stream.SetLength(offset);
            stream.Seek(offset, SeekOrigin.Begin);
            await body.CopyToAsync(stream);
            return stream.Length;
        }

        public static string Time(DateTime time) => time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

        public static IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", null, status);
    }
}
