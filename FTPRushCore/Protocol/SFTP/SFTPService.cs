/*
 * Implements SFTP access for the AbstractClient base on top of SSH.NET's SftpClient. Login
 * resolves credentials, builds password and private-key authentication, picks a direct, HTTP-proxy
 * or SOCKS5-proxy connection, replaces the client and connects. Most file operations first call
 * CheckConnect, which reconnects and restores WorkingDir if the session dropped. They then run the
 * blocking SSH.NET call inside Task.Run and await it through WaitTask. Transfer methods hand back
 * streams positioned at the item's Transfered offset so that an interrupted transfer can resume,
 * and OnCloseStream closes them.
 */
using FTPRushCore.Models;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace FTPRushCore.Protocol.SFTP
{
    [Protocol("SFTP - SSH File Transfer Protocol", ServerProtocol.SFTP)]
    public class SFTPService : AbstractClient
    {
        /// <summary>
        /// Created by Login and replaced on every later Login. CheckConnect reads IsConnected on it
        /// directly, so Login must have run before any file operation.
        /// </summary>
        private SftpClient SFTPCon;

        /// <summary>
        /// Finds the deepest part of dirname that already exists by trying ChangeDirectory on it.
        /// After each SftpPathNotFoundException it shortens the path with Rush.GetPathPrefix and
        /// tries again. As a side effect the server-side working directory ends up at the returned
        /// path.
        /// </summary>
        private async Task<string> GetExistPath(string dirname)
        {
            string pathExist = "/";
            while(dirname != string.Empty)
            {
                try
                {
                    var changeDir = Task.Run(() => {
                        SFTPCon.ChangeDirectory(dirname);
                    });
                    // The catch below only works if WaitTask lets the task's
                    // SftpPathNotFoundException surface at this await.
                    await WaitTask(() => changeDir);
                    pathExist = dirname;
                    break;
                }
                catch (SftpPathNotFoundException)
                {
                    dirname = Rush.GetPathPrefix(dirname);
                }
            }
            // The loop also ends when the prefix runs out, and then the root is the only known
            // existing path.
            if (dirname == string.Empty)
                pathExist = "/";

            return pathExist;
        }
        
        /// <summary>
        /// Creates each missing level of dirname in turn, starting below the deepest existing
        /// prefix. For example, if nothing exists under the root and dirname is "/x/y/", pathExist
        /// is "/", pending becomes "x/y", and "/x" is created and then "/x/y".
        /// </summary>
        public async override Task CreateDirectory(string dirname)
        {
            await CheckConnect();
            
            string pending;

            string pathExist = await GetExistPath(dirname);
            // The comparison is an exact string match, so nothing is created when the whole path
            // already exists.
            if(pathExist == dirname)
                return;

            else
                pending = dirname.Substring(pathExist.Length);
            
            // Dropping the trailing slash keeps Split from yielding an empty last component, which
            // would repeat a CreateDirectory call on an existing path.
            pending = pending.TrimEnd('/');
            string[] pathList = pending.Split('/');

            var taskCreateDir = Task.Run(() =>
            {
                string tempPath = pathExist;
                foreach(var i in pathList)
                {
                    // Each name is appended directly, so this relies on pathExist ending in a
                    // slash, as the root "/" does.
                    tempPath += i;
                    Log(LogLevel.Command, string.Format("ssh create directory: {0}", tempPath));
                    SFTPCon.CreateDirectory(tempPath);
                    tempPath += "/";
                }
            });

            await WaitTask(() => taskCreateDir);
        }

        public async override Task DeleteFile(string filename, bool permanent = false)
        {
            await CheckConnect();

            var deleteFile = Task.Run(() =>
            {
                Log(LogLevel.Command, string.Format("ssh delete file: {0}", filename));
                SFTPCon.DeleteFile(filename);
            });

            await WaitTask(() => deleteFile);
        }

        /// <summary>
        /// Removes the directory with a single SSH.NET call and does not delete any of its contents
        /// first.
        /// </summary>
        protected async override Task Delete_Empty_Dir(string dirname, bool permanent = false)
        {
            await CheckConnect();

            var deleteDir = Task.Run(() =>
            {
                Log(LogLevel.Command, string.Format("ssh delete directory: {0}", dirname));
                SFTPCon.DeleteDirectory(dirname);
            });

            await WaitTask(() => deleteDir);
        }
        
        /// <summary>
        /// Lists dir with the asynchronous Begin/End pair and maps each entry to a RushFileInfo.
        /// For subdirectories, Size holds the number of entries they contain rather than a byte
        /// count. For example, a subdirectory holding ".", "..", "a" and "b" gets Size 2. dir must
        /// end with a slash because child paths are built as dir + name + "/".
        /// </summary>
        public async override Task<List<RushFileInfo>> ListDir(string dir)
        {
            List<RushFileInfo> listDir = new List<RushFileInfo>();

            try
            {
                var t = Task<IEnumerable<Renci.SshNet.Sftp.SftpFile>>.Factory.FromAsync((callback, obj) =>
                {
                    Log(LogLevel.Command, string.Format("ssh list directory: {0}", dir));
                    return SFTPCon.BeginListDirectory(dir, callback, obj);
                }, SFTPCon.EndListDirectory, TaskCreationOptions.None);

                // WithTimeout(50000) bounds the top-level listing; each subdirectory listing gets
                // its own bound of the same value.
                await t.WithTimeout(50000);
                foreach (var item in t.Result)
                {
                    RushFileInfo folder = new RushFileInfo();
                    folder.Name = item.Name;

                    if (item.IsDirectory)
                    {
                        folder.Dir = true;

                        // The self and parent entries are skipped, so they never appear in the
                        // result.
                        if (item.Name == "." || item.Name == "..")
                        {
                            continue;
                        }
                        else
                        {
                            var t1 = Task<IEnumerable<Renci.SshNet.Sftp.SftpFile>>.Factory.FromAsync((callback, obj) =>
                            {
                                Log(LogLevel.Command, string.Format("ssh list directory: {0}", dir + item.Name + "/"));
                                return SFTPCon.BeginListDirectory(dir + item.Name + "/", callback, obj);
                            }, SFTPCon.EndListDirectory, TaskCreationOptions.None);

                            await t1.WithTimeout(50000);
                            folder.Size = 0;

                            IEnumerator<Renci.SshNet.Sftp.SftpFile> it = t1.Result.GetEnumerator();
                            while (it.MoveNext())
                            {
                                Renci.SshNet.Sftp.SftpFile item1 = it.Current;
                                if (item1.Name != "." && item1.Name != "..")
                                    folder.Size++;
                            }
                        }
                    }
                    else
                    {
                        // For files, the size is the byte size from the entry's attributes.
                        folder.Size = item.Attributes.Size;
                    }

                    // Listing times are shown in local time, unlike GetServerFileTime, which
                    // returns LastWriteTime as it comes.
                    folder.LastWriteTime = item.LastWriteTime.ToLocalTime();
                    listDir.Add(folder);
                }
            }
            catch (SftpPathNotFoundException)
            {
                // A missing directory is reported with the application's own exception type, so
                // callers do not depend on SSH.NET types.
                throw new RushDirectoryNotFoundException();
            }
            catch (Exception e)
            {
                throw e;
            }

            return listDir;
        }
        
        public async override Task Login(Server serverItem)
        {
            // base.Login receives serverItem, and the Server property read below is used from then
            // on.
            await base.Login(serverItem);

            string Username;
            string Password;
            if (Server.LoginType == LoginType.Ask)
            {
                // Either value coming back null is treated as the user cancelling the prompt.
                var result = await Rush.AskPassWord(Server);
                if (result.Item1 == null || result.Item2 == null)
                    throw new RushCancelException();
                else
                {
                    Username = result.Item1;
                    Password = result.Item2;
                }
            }
            else if (Server.LoginType == LoginType.Anonymous)
            {
                Username = "anonymous";
                Password = "anonymous";
            }
            else
            {
                Username = Server.Username;
                Password = Server.Password;
            }

            // Every configured key file is loaded with its passphrase. With no key files, the
            // private-key method gets an empty array and only the password method can succeed.
            int keyFilesCount = Settings.Options.Setting.SFTPKeyFiles.Count;
            PrivateKeyFile[] keyFiles = new PrivateKeyFile[keyFilesCount];
            for (int i = 0; i < keyFilesCount; i++)
                keyFiles[i] = new PrivateKeyFile(
                    Settings.Options.Setting.SFTPKeyFiles[i].Path,
                    Settings.Options.Setting.SFTPKeyFiles[i].Password);

            // Both methods are offered with the same user name, so the server may accept either a
            // password or a key.
            var authenticationMethods = new AuthenticationMethod[2];
            authenticationMethods[0] = new PasswordAuthenticationMethod(Username, Password);
            authenticationMethods[1] = new PrivateKeyAuthenticationMethod(Username, keyFiles);

            ConnectionInfo connectionInfo = new ConnectionInfo(Server.Host, Server.Port, Username, authenticationMethods);

            // The previous client is disposed only after the new one has been assigned, so SFTPCon
            // never refers to a disposed client.
            SftpClient oldCon = SFTPCon;
            //Normal mode
            if (!await ByPassLocalAddress())
            {
                Proxy proxy = Server.GetProxy();
                if (proxy == null)
                {
                    SFTPCon = new SftpClient(connectionInfo);
                }
                else
                {
                    Log(LogLevel.Status, "{0} : {1}", Settings.Options.Lang[Settings.L.CONNECT_VIA_PROXY], proxy.Name);
                    // Any proxy type other than HTTP is connected as SOCKS5.
                    if (proxy.Type == ProxyType.HTTP)
                    {
                        ConnectionInfo proxyConnectionInfo = new ConnectionInfo(Server.Host, Server.Port, Username, ProxyTypes.Http, proxy.Host, proxy.Port, proxy.Username, proxy.Password, authenticationMethods);
                        SFTPCon = new SftpClient(proxyConnectionInfo);
                    }
                    else
                    {
                        ConnectionInfo proxyConnectionInfo = new ConnectionInfo(Server.Host, Server.Port, Username, ProxyTypes.Socks5, proxy.Host, proxy.Port, proxy.Username, proxy.Password, authenticationMethods);
                        SFTPCon = new SftpClient(proxyConnectionInfo);
                    }
                }
            }
            else
            {
                //bypass local IP & Proxy
                SFTPCon = new SftpClient(connectionInfo);
            }
            oldCon?.Dispose();

            // 30-second keep-alive and operation timeouts apply to every call on this client until
            // OnUploadStart lowers the operation timeout.
            SFTPCon.KeepAliveInterval = new TimeSpan(0, 0, 30);
            SFTPCon.OperationTimeout = new TimeSpan(0, 0, 30);

            Task connect = SFTPConnect();

            await connect;

            // The server's starting directory is stored so that CheckConnect can return to it
            // after a reconnect.
            WorkingDir = SFTPCon.WorkingDirectory;
        }

        public async override Task RenameFile(string oldname, string newname)
        {
            await CheckConnect();

            var rename = Task.Run(() =>
            {
                Log(LogLevel.Command, string.Format("ssh rename file from {0} to {1}", oldname, newname));
                SFTPCon.RenameFile(oldname, newname);
            });

            await WaitTask(() => rename);
        }
        
        private async Task SFTPConnect()
        {
            Task connect = Task.Run(() => {
                Log(LogLevel.Command, string.Format("ssh connect host: {0}", SFTPCon.ConnectionInfo.Host));
                SFTPCon.Connect();
            });
            await WaitTask(() => connect);
        }
        
        /// <summary>
        /// Reconnects a dropped session and changes back to WorkingDir, so relative paths keep
        /// resolving against the same directory as before the drop.
        /// </summary>
        public async Task CheckConnect()
        {
            if (SFTPCon.IsConnected == false)
            {
                await this.SFTPConnect();

                var changeDir = Task.Run(() => {
                    SFTPCon.ChangeDirectory(WorkingDir);
                });

                await WaitTask(() => changeDir);
                
            }
        }

        /// <summary>
        /// Unlike CheckConnect, this is safe to call before Login because it checks the client for
        /// null.
        /// </summary>
        public override bool IsConnected()
        {
            if (SFTPCon == null)
                return false;
            else
                return SFTPCon.IsConnected;
        }

        /// <summary>
        /// Opens the source file and seeks to Transfered so a download resumes where it stopped.
        /// Size is set to the full file length, not the remaining part.
        /// </summary>
        public async override Task<Stream> OnDownloadStart(TransferItem transferItem)
        {
            await CheckConnect();
            
            Stream stream = null;

            var openRead = Task.Run(() => {
                Log(LogLevel.Command, string.Format("ssh begin read file: {0}", transferItem.SourceName));
                stream = SFTPCon.OpenRead(transferItem.SourceName);
                stream.Seek(transferItem.Transfered, SeekOrigin.Begin);
            });

            await WaitTask(() => openRead);

            transferItem.Size = stream.Length;

            return stream;
        }

        /// <summary>
        /// Returns -1 when the file does not exist. Otherwise it makes a second request to read the
        /// length.
        /// </summary>
        protected async override Task<Int64> GetServerFileSize(string filename)
        {
            await CheckConnect();

            var taskGetFileSize = Task.Run<Int64>(() => {
                if (SFTPCon.Exists(filename))
                {
                    Log(LogLevel.Command, string.Format("ssh get file size: {0}", filename));
                    return SFTPCon.Get(filename).Length;
                }
                else
                {
                    return -1;
                }
            });

            return (await WaitTask(() => taskGetFileSize));
        }

        /// <summary>
        /// Returns DateTime.MinValue when the file does not exist, which callers can use as a "no
        /// file" marker.
        /// </summary>
        protected async override Task<DateTime> GetServerFileTime(string filename)
        {
            await CheckConnect();

            var taskGetFileTime = Task.Run<DateTime>(() => {
                if (SFTPCon.Exists(filename))
                {
                    Log(LogLevel.Command, string.Format("ssh get file time: {0}", filename));
                    return SFTPCon.Get(filename).LastWriteTime;
                }
                else
                {
                    return DateTime.MinValue;
                }
            });

            return (await WaitTask(() => taskGetFileTime));
        }

        /// <summary>
        /// Reads the file's current attributes, changes only LastWriteTime and writes them back, so
        /// the other attributes stay unchanged. Returns false and changes nothing when the file
        /// does not exist.
        /// </summary>
        public async override Task<bool> SetServerFileTime(string filename, DateTime time)
        {
            await CheckConnect();
            var taskSetFileTime = Task.Run(() =>
            {
                if(SFTPCon.Exists(filename))
                {
                    Log(LogLevel.Command, string.Format("ssh set time: {0}", filename));
                    var attributes = SFTPCon.Get(filename).Attributes;
                    attributes.LastWriteTime = time;
                    SFTPCon.SetAttributes(filename, attributes);
                    return true;
                }
                return false;
            });

            return await WaitTask(() => taskSetFileTime);
        }

        public async override Task<Stream> OnUploadStart(TransferItem transferItem)
        {
            try
            {
                await CheckConnect();
            
                Stream stream = null;

                var taskOpenWrite = Task.Run(() =>
                {
                    Log(LogLevel.Command, string.Format("ssh begin write file: {0}", transferItem.SourceName));
                    // The shorter 10-second timeout stays on the client for all later operations
                    // until the next Login resets it to 30 seconds.
                    SFTPCon.OperationTimeout = new TimeSpan(0, 0, 10);
                    // When resuming, OpenWrite keeps the existing content. A fresh upload uses
                    // FileMode.Create so that any existing target is replaced from the start.
                    stream = transferItem.Transfered > 0 ? SFTPCon.OpenWrite(transferItem.TargetName) : SFTPCon.Open(transferItem.TargetName, FileMode.Create, FileAccess.Write);
                    // Seeking only happens on a seekable stream; otherwise writing starts wherever
                    // the stream opened.
                    if (transferItem.Transfered > 0 && stream.CanSeek)
                    {
                            stream.Seek(transferItem.Transfered, SeekOrigin.Begin);
                    }
                });

                await WaitTask(() => taskOpenWrite);

                return stream;
            }
            catch(SshException e)
            {
                // SSH errors while opening are rethrown as IOException with the same message, so
                // callers handle them like local I/O failures.
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// Closing a download stream logs an SshException and swallows it. For uploads the
        /// exception passes through the filter and reaches the caller, because a failed close may
        /// mean the written data is incomplete.
        /// </summary>
        public async override Task OnCloseStream(Stream stream, bool bUpload)
        {
            await Task.Run(() =>
            {
                try
                {
                    stream.Close();
                }
                catch(SshException e) when (!bUpload)
                {
                    Log(LogLevel.Error, e.Message);
                }
            });
        }

        /// <summary>
        /// Runs the base class shutdown first, then disconnects only a live session. The client
        /// object is kept, and the next Login disposes it.
        /// </summary>
        public async override Task Close()
        {
            await base.Close();
            if (IsConnected())
            {
                await Task.Run(() => SFTPCon.Disconnect());
            }
        }

    }
}
