using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;

namespace FTPRushCore
{
    public class LogEventArgs : EventArgs
    {
        public LogLevel LogLevel { get; set; }
        public string LogType { get; set; }
        public string LogMsg { get; set; }
    }

    /// <summary>
    /// The user's answer when a transfer target exists; Always means use it for the rest of the queue.
    /// </summary>
    public class AskRet
    {
        public TargetExist TaskExist { get; set; }
        public bool Always { get; set; }
    }

    /// <summary>
    /// Program wide state, host hooks, logging and path helpers.
    /// The program that starts the core sets DeviceOS, FileHelper and GuiHelper before anything touches Options.
    /// </summary>
    public static class Rush
    {
        // The cloud app registrations belong to the maker and are not in the repository.
        public const string DropBoxClientID = "dropbox-client-id-not-in-repository";
        public const string DropBoxSecret = "dropbox-secret-not-in-repository";
        public const string GoogleDriveClientID = "googledrive-client-id-not-in-repository";
        public const string GoogleDriveSecret = "googledrive-secret-not-in-repository";

        public static DeviceOS DeviceOS { get; set; } = DeviceOS.Linux;
        public static ProgramType ProgramType { get; set; } = ProgramType.FTPRush;
        public static string OSLanguage { get; set; } = "English";
        public static string ProgramLocation { get; set; } = FormatDir(AppContext.BaseDirectory);
        public static IFileHelper FileHelper { get; set; }
        public static IGuiHelper GuiHelper { get; set; }
        public static IMainWindowHelper MainWindowHelperImplementation { get; set; }

        public static event EventHandler<LogEventArgs> logevent;

        private static readonly object _logLock = new object();

        #region log and lifecycle

        public static void Log(LogFrom from, LogLevel level, string msg)
        {
            Log(from, null, level, msg);
        }

        public static void Log(LogFrom from, string source, LogLevel level, string msg)
        {
            string logType = from == LogFrom.Transfer ? "[T]" : "[" + from + "]";
            if (!string.IsNullOrEmpty(source))
            {
                logType += " " + source;
            }

            // Options may still be loading when it logs its own errors.
            var setting = Options.Setting;
            string text = msg;
            if (setting != null && setting.ShowDetailLog)
            {
                text = logType + " " + level + ": " + text;
            }
            if (setting != null && setting.ShowTimeLog)
            {
                text = DateTime.Now.ToString("[HH:mm:ss] ") + text;
            }

            logevent?.Invoke(null, new LogEventArgs { LogLevel = level, LogType = logType, LogMsg = text });

            if (setting != null && setting.LogToFile && !string.IsNullOrEmpty(setting.LogFileName))
            {
                try
                {
                    lock (_logLock)
                    {
                        var info = new System.IO.FileInfo(setting.LogFileName);
                        if (setting.LimitLogFile && info.Exists && info.Length > setting.LimitLogFileSize * 1024 * 1024)
                        {
                            info.Delete();
                        }
                        File.AppendAllText(setting.LogFileName, text + Environment.NewLine);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public static void ReportError(string msg)
        {
            GuiHelper.ShowMessage(Options.Lang[L.ERROR], msg);
        }

        public static async Task<Tuple<string, string>> AskPassWord(Server server)
        {
            if (server.RememberAskPass && !string.IsNullOrEmpty(server.AskPass))
            {
                return Tuple.Create(server.AskUser, server.AskPass);
            }

            var result = await GuiHelper.AskPassWord(server);
            if (result.Item1 != null && result.Item2 != null && server.RememberAskPass)
            {
                server.AskUser = result.Item1;
                server.AskPass = result.Item2;
            }
            return result;
        }

        public static void Uninitialize()
        {
            TransferManager.Instance().StopProcess(true);
            TransferManager.Instance().SaveQueue();
            Options.Save();
            SiteManager.Save();
        }

        public static void Quit()
        {
            Uninitialize();
            GuiHelper.Quit();
        }

        public static string GetFTPRushVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        }

        #endregion

        #region path

        public static string FormatFile(string path)
        {
            path = FormatDir(path);
            return path.Length > 1 ? path.Substring(0, path.Length - 1) : path;
        }

        /// <summary>
        /// Absolute dir with '/' separators, "." and ".." resolved, ending in '/'
        /// </summary>
        public static string FormatDir(string path)
        {
            // a Windows network share (\\server\share) keeps its leading double separator
            string root = path != null && path.StartsWith("\\\\") ? "//" : "/";
            path = (path ?? string.Empty).Replace('\\', '/');
            if (path.Length > 1 && path[1] == ':')
            {
                root = path.Substring(0, 2) + "/";
                path = path.Substring(2);
            }

            var parts = new List<string>();
            foreach (string part in path.Split('/'))
            {
                if (part == string.Empty || part == ".")
                {
                    continue;
                }
                if (part == "..")
                {
                    if (parts.Count > 0)
                    {
                        parts.RemoveAt(parts.Count - 1);
                    }
                    continue;
                }
                parts.Add(part);
            }

            return root + string.Concat(parts.Select(p => p + "/"));
        }

        /// <summary>
        /// Parent dir with trailing '/': "/a/b/c" gives "/a/b/", "/" gives "".
        /// </summary>
        public static string GetPathPrefix(this string path)
        {
            string trimmed = path.TrimEnd('/');
            int index = trimmed.LastIndexOf('/');
            return index < 0 ? string.Empty : trimmed.Substring(0, index + 1);
        }

        public static string GetPathLastPart(this string path)
        {
            string trimmed = path.TrimEnd('/');
            return trimmed.Substring(trimmed.LastIndexOf('/') + 1);
        }

        public static string GetExtName(string name)
        {
            int index = name.LastIndexOf('.');
            return index < 0 || index < name.LastIndexOf('/') ? string.Empty : name.Substring(index + 1);
        }

        public static string GetNameWithoutExt(string name)
        {
            name = GetPathLastPart(name);
            int index = name.LastIndexOf('.');
            return index <= 0 ? name : name.Substring(0, index);
        }

        public static bool IsLocalAbsolutePath(string path)
        {
            return path.StartsWith("/") || path.StartsWith("\\") || (path.Length > 1 && path[1] == ':');
        }

        /// <summary>
        /// Normalise a local file path in place; false when it is not a usable absolute path.
        /// </summary>
        public static bool VerifyLocalPath(ref string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !IsLocalAbsolutePath(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                return false;
            }
            path = FormatFile(path);
            return true;
        }

        /// <summary>
        /// "~name/rest" turns into the path of bookmark "name" (the server's bookmarks first, then the global ones).
        /// </summary>
        public static string ProcessBookmarkInPath(string path, Server server)
        {
            string prefix = Options.Setting.BookMarkPrefix;
            if (string.IsNullOrEmpty(prefix) || !path.StartsWith(prefix))
            {
                return path;
            }

            string rest = path.Substring(prefix.Length);
            int index = rest.IndexOf('/');
            string name = index < 0 ? rest : rest.Substring(0, index);
            var bookMarks = (server?.BookMarks ?? new List<BookMark>()).Concat(Options.Setting.BookMarks);
            var bookMark = bookMarks.FirstOrDefault(b => b.Name == name);
            if (bookMark == null)
            {
                return path;
            }
            return index < 0 ? bookMark.Path : FormatDir(bookMark.Path) + rest.Substring(index + 1);
        }

        private static readonly string[] _videoExts = { "mp4", "m4v", "mkv", "avi", "mov", "wmv", "flv", "webm", "3gp", "mpg", "mpeg", "ts" };
        private static readonly string[] _audioExts = { "mp3", "m4a", "aac", "wav", "flac", "ogg", "wma", "amr", "opus" };
        private static readonly string[] _docExts = { "txt", "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "rtf", "csv", "html", "htm", "xml", "json", "log", "md" };
        private static readonly string[] _imageExts = { "jpg", "jpeg", "png", "gif", "bmp", "webp", "heic", "tif", "tiff", "svg" };

        public static bool IsVideoFile(string name) => _videoExts.Contains(GetExtName(name).ToLowerInvariant());
        public static bool IsAudioFile(string name) => _audioExts.Contains(GetExtName(name).ToLowerInvariant());
        public static bool IsDocFile(string name) => _docExts.Contains(GetExtName(name).ToLowerInvariant());
        public static bool IsImageFile(string name) => _imageExts.Contains(GetExtName(name).ToLowerInvariant());

        /// <summary>
        /// Parse "protocol://user:pass@host:port/"; Protocol None when it isn't such a URL, Port -1 when none is given.
        /// </summary>
        public static Server ParseServer(string text)
        {
            var server = new Server { Port = -1 };
            server.Protocol = ServerProtocol.None;
            if (string.IsNullOrWhiteSpace(text) || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out Uri uri) || string.IsNullOrEmpty(uri.Host))
            {
                return server;
            }

            switch (uri.Scheme)
            {
                case "ftp":
                    server.Protocol = ServerProtocol.FTP;
                    break;
                case "ftps":
                    server.Protocol = ServerProtocol.FTP;
                    server.FTPEnryptMode = FTPEnryptMode.Implicit;
                    break;
                case "ftpes":
                    server.Protocol = ServerProtocol.FTP;
                    server.FTPEnryptMode = FTPEnryptMode.Explicit;
                    break;
                case "sftp":
                    server.Protocol = ServerProtocol.SFTP;
                    break;
                case "http":
                case "https":
                case "dav":
                case "davs":
                    server.Protocol = ServerProtocol.WebDAV;
                    server.UseHTTPS = uri.Scheme == "https" || uri.Scheme == "davs";
                    break;
                default:
                    return server;
            }

            server.Host = uri.Host;
            server.Port = uri.IsDefaultPort || uri.Port < 0 ? -1 : uri.Port;
            if (!string.IsNullOrEmpty(uri.UserInfo))
            {
                string[] userInfo = uri.UserInfo.Split(new[] { ':' }, 2);
                server.Username = Uri.UnescapeDataString(userInfo[0]);
                server.Password = userInfo.Length > 1 ? Uri.UnescapeDataString(userInfo[1]) : string.Empty;
            }
            return server;
        }

        #endregion

        #region local file system

        public static bool DirectoryExist(string dir)
        {
            return Directory.Exists(dir);
        }

        public static bool FileExist(string filename)
        {
            return File.Exists(filename);
        }

        public static bool MkDir(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static Task<bool> MkDirAsync(string dir)
        {
            return Task.Run(() => MkDir(dir));
        }

        public static Task DeleteFile(string filename, bool permanent)
        {
            return Task.Run(() => FileHelper.DeleteFile(filename, permanent));
        }

        public static Task DeleteDirectory(string dirname, bool permanent)
        {
            return Task.Run(() => FileHelper.DeleteDirectory(dirname, permanent));
        }

        public static Task RenameFile(string oldname, string newname)
        {
            return Task.Run(() => FileHelper.RenameFile(oldname, newname));
        }

        public static Task RenameDirectory(string oldname, string newname)
        {
            return RenameFile(oldname, newname);
        }

        public static void CopyFile(string source, string target)
        {
            File.Copy(source, target, true);
        }

        public static void MoveDirectory(string source, string target)
        {
            Directory.Move(source, target);
        }

        public static Task<List<RushFileInfo>> ListLocalDir(string dir)
        {
            return Task.Run(() =>
            {
                var list = new List<RushFileInfo>();
                foreach (var info in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                {
                    list.Add(ToRushFileInfo(info));
                }
                return list;
            });
        }

        public static RushFileInfo FileInfo(string filename)
        {
            FileSystemInfo info = new System.IO.FileInfo(filename);
            if (!info.Exists)
            {
                info = new DirectoryInfo(filename);
            }
            return info.Exists ? ToRushFileInfo(info) : null;
        }

        private static RushFileInfo ToRushFileInfo(FileSystemInfo info)
        {
            return new RushFileInfo
            {
                Name = info.Name,
                Dir = info is DirectoryInfo,
                Size = info is System.IO.FileInfo file ? file.Length : 0,
                LastWriteTime = info.LastWriteTime,
                LastAccessTime = info.LastAccessTime,
                CreationTime = info.CreationTime,
            };
        }

        public static FileStream OpenFileStream(string filename, FileMode mode, FileAccess access, FileShare share)
        {
            return new FileStream(filename, mode, access, share);
        }

        public static FileStream CreateFileStream(string filename, FileMode mode, FileAccess access, FileShare share)
        {
            return OpenFileStream(filename, mode, access, share);
        }

        public static void ModifyFileTime(string filename, DateTime time)
        {
            File.SetLastWriteTime(filename, time);
        }

        #endregion
    }
}
