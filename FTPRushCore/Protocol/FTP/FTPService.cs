/*
 * Adapts a FluentFTP client to the program's AbstractClient contract, so that transfers, listings,
 * file operations and server-to-server (FXP) copies run over plain FTP, explicit FTPS or implicit
 * FTPS. Login builds and configures the single client held in _FTPCon, either directly or through
 * an HTTP or SOCKS5 proxy, and every other member works on that client. Most operations first call
 * CheckConnect to reconnect a dropped control connection. They then run the FluentFTP call through
 * WaitTask with a fresh CancellationTokenSource, which is cancelled when a cancel or timeout ends
 * the wait. Uploads and downloads are split into a start method that opens the data stream and a
 * finish method that reads the server's closing reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Proxy;
using FTPRushCore.Cache;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using static FTPRushCore.Settings.Options;
using FTPRushCore.Transfer;

namespace FTPRushCore.Protocol.FTP
{
    [Protocol("FTP - File Transfer Protocol", ServerProtocol.FTP)]
    public class FTPService : AbstractClient
    {

        /// <summary>
        /// The one FluentFTP client for this session. It is null until Login creates it, and only
        /// IsConnected and Close test for null, so every other member relies on Login having run
        /// first.
        /// </summary>
        FtpClient _FTPCon;

        /// <summary>
        /// Returns the size the server reports for the file, reconnecting first if the control
        /// connection has dropped.
        /// </summary>
        protected override async Task<long> GetServerFileSize(string filename)
        {
            await CheckConnect();
            // A fresh token source for each call. WaitTask is not given the token itself, so when
            // the awaited call ends in RushCancelException or TimeoutException, the catch blocks
            // cancel this source to stop the still-running FluentFTP call and then rethrow
            // unchanged. The methods below repeat the same shape.
            CancellationTokenSource cancellationToken = new CancellationTokenSource();
            try
            {
                var size = await WaitTask(() => _FTPCon.GetFileSizeAsync(filename, cancellationToken.Token));
                return size;
            }
            catch (RushCancelException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            catch (TimeoutException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Sends the new modification time through FluentFTP and returns true once the call
        /// completes, so a failure reaches the caller as an exception rather than as false. It
        /// neither reconnects first nor uses a cancellation token.
        /// </summary>
        public override async Task<bool> SetServerFileTime(string filename, DateTime time)
        {
            await WaitTask(() => _FTPCon.SetModifiedTimeAsync(filename, time));
            return true;
        }

        /// <summary>
        /// Reads the file's modification time from the server, with the same reconnect and cancel
        /// handling as GetServerFileSize.
        /// </summary>
        protected override async Task<DateTime> GetServerFileTime(string filename)
        {
            await CheckConnect();
            CancellationTokenSource cancellationToken = new CancellationTokenSource();
            try
            {
                var time = await WaitTask(() => _FTPCon.GetModifiedTimeAsync(filename, cancellationToken.Token));
                return time;
            }
            catch (RushCancelException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            catch (TimeoutException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
        }


        public override async Task<Stream> OnUploadStart(TransferItem transferItem)
        {
            await CheckConnect();
            CancellationTokenSource cancellationToken = new CancellationTokenSource();
            try
            {
                // Resume rule: a nonzero Transfered count opens an append stream, which assumes
                // the remote file already holds those bytes. Zero opens a write stream that
                // replaces the file. Both streams use binary mode.
                if (transferItem.Transfered > 0)
                {
                    var targetstream = await WaitTask(() => _FTPCon.OpenAppendAsync(transferItem.TargetName, FtpDataType.Binary, false, cancellationToken.Token));
                    return targetstream;
                }
                else
                {
                    var targetstream = await WaitTask(() => _FTPCon.OpenWriteAsync(transferItem.TargetName, FtpDataType.Binary, false, cancellationToken.Token));
                    return targetstream;
                }
            }
            catch (RushCancelException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            catch (TimeoutException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Reconnects with the settings Login put on the client, but only when the control
        /// connection has dropped. It throws if _FTPCon is still null, so it too needs Login first.
        /// </summary>
        public async Task CheckConnect()
        {
            if (!_FTPCon.IsConnected)
            {
                CancellationTokenSource cancellationToken = new CancellationTokenSource();
                try
                {
                    await WaitTask(() => _FTPCon.ConnectAsync(cancellationToken.Token));
                }
                catch (RushCancelException ex)
                {
                    cancellationToken.Cancel();
                    throw;
                }
                catch (TimeoutException ex)
                {
                    cancellationToken.Cancel();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns false before Login has created the client, and otherwise the client's own
        /// connection state.
        /// </summary>
        public override bool IsConnected()
        {
            if (_FTPCon == null)
            {
                return false;
            }
            return _FTPCon.IsConnected;
        }


        /// <summary>
        /// Lets the base class close first, then disconnects the FTP client if Login ever created
        /// one.
        /// </summary>
        public override async Task Close()
        {
            await base.Close();
            if (_FTPCon != null)
                await _FTPCon.DisconnectAsync();
        }


        /// <summary>
        /// Sends a raw command line on the control connection after reconnecting if needed. The
        /// server's reply from ExecuteAsync is not returned to the caller.
        /// </summary>
        public async Task Command(string command)
        {
            await CheckConnect();
            CancellationTokenSource cancellationToken = new CancellationTokenSource();
            try
            {
                await WaitTask(() => _FTPCon.ExecuteAsync(command, cancellationToken.Token));
            }
            catch (RushCancelException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            catch (TimeoutException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
        }


        /// <summary>
        /// Copies a file from this server straight to targetServer through FluentFTP and returns
        /// its status, mirroring progress onto transferItem and onto the global server-to-server
        /// byte counter. Only the target connection is checked and reconnected here.
        /// </summary>
        public async Task<FtpStatus> FXPFile(TransferItem transferItem, FTPService targetServer)
        {
            // The last byte count seen by the progress callback, kept so that only the increase
            // since the previous report is added to the global counter.
            long lastTransfered = 0;
            Progress<FtpProgress> progress = new Progress<FtpProgress>(x =>
            {
                // Only reports with a non-negative percentage are applied. Example: reports of
                // 1000 and then 2500 bytes add 1000 and then 1500 to Server_Server_Size, and a
                // Progress of 42.5 gives a Percent of 0.425.
                if (x.Progress >= 0)
                {
                    transferItem.Transfered = x.TransferredBytes;
                    transferItem.RealTransfered = x.TransferredBytes;
                    transferItem.Speed = x.TransferSpeed;
                    transferItem.Percent = (float?)(x.Progress / 100);
                    TransferManager.Instance().Server_Server_Size += x.TransferredBytes - lastTransfered;
                    lastTransfered = x.TransferredBytes;
                }
            });
            await targetServer.CheckConnect();
            CancellationTokenSource cancellationToken = new CancellationTokenSource();
            try
            {
                FtpRemoteExists ftpRemoteExists;
                // A partial transfer count makes FluentFTP append to the target file; otherwise
                // the target is overwritten.
                if (transferItem.Transfered > 0)
                {
                    ftpRemoteExists = FtpRemoteExists.Append;
                }
                else
                {
                    ftpRemoteExists = FtpRemoteExists.Overwrite;
                }
                //FXP on connections of their own: the checks FluentFTP makes on the target between PORT and STOR drop the data connection
                _FTPCon.EnableThreadSafeDataConnections = true;
                targetServer._FTPCon.EnableThreadSafeDataConnections = true;
                //SSL on FXP: the protection both servers are asked for, on these connections and on those cloned from them
                await SetDataProtection(Options.Setting.SSLOnFXP);
                await targetServer.SetDataProtection(Options.Setting.SSLOnFXP);
                var status = await WaitTask(() => _FTPCon.TransferFileAsync(transferItem.SourceName, targetServer._FTPCon, transferItem.TargetName, existsMode: ftpRemoteExists, progress: progress, token: cancellationToken.Token), -1);
                // Returns both servers to the normal data protection setting. These PROT commands
                // are sent only when the copy returned without an exception; the finally block
                // resets just the client properties.
                await SetDataProtection(Options.Setting.SSLOnData);
                await targetServer.SetDataProtection(Options.Setting.SSLOnData);
                // On success the item is marked complete, even if the last progress report stopped
                // short of 100 percent.
                if (status == FtpStatus.Success)
                {
                    transferItem.Transfered = transferItem.Size;
                    transferItem.Percent = 1;
                }
                return status;
            }
            catch (RushCancelException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            catch (TimeoutException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            finally
            {
                // Runs on every exit, including cancel and timeout, so both clients stop using
                // cloned data connections and go back to the SSLOnData encryption flag for later
                // transfers.
                _FTPCon.EnableThreadSafeDataConnections = false;
                targetServer._FTPCon.EnableThreadSafeDataConnections = false;
                _FTPCon.DataConnectionEncryption = Options.Setting.SSLOnData;
                targetServer._FTPCon.DataConnectionEncryption = Options.Setting.SSLOnData;
            }
        }

        /// <summary>
        /// The protection of the data connections, on an encrypted connection: PROT P or PROT C
        /// </summary>
        private async Task SetDataProtection(bool encrypt)
        {
            // The property is always updated, so later data connections use the chosen setting.
            // The PBSZ and PROT commands are sent only when the control connection is already
            // encrypted.
            _FTPCon.DataConnectionEncryption = encrypt;
            if (_FTPCon.IsEncrypted)
            {
                if (encrypt)
                {
                    // PBSZ 0 must come before PROT P in the FTPS command sequence; PROT C is sent
                    // without it.
                    await WaitTask(() => _FTPCon.ExecuteAsync("PBSZ 0", CancellationToken.None));
                }
                // Uses CancellationToken.None, so these short commands are not tied to any
                // caller's cancellation.
                await WaitTask(() => _FTPCon.ExecuteAsync(encrypt ? "PROT P" : "PROT C", CancellationToken.None));
            }
        }

        /// <summary>
        /// Creates the directory through FluentFTP. The boolean it returns stays local, so callers
        /// learn of a failure only through an exception. This method does not call CheckConnect
        /// first.
        /// </summary>
        public override async Task CreateDirectory(string dirname)
        {
            CancellationTokenSource cancellationToken = new CancellationTokenSource();
            try
            {
                var success = await WaitTask(() => _FTPCon.CreateDirectoryAsync(dirname, cancellationToken.Token));
            }
            catch (RushCancelException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            catch (TimeoutException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Deletes one remote file after reconnecting if needed. The permanent flag is not used for
        /// FTP.
        /// </summary>
        public override async Task DeleteFile(string filename, bool permanent = false)
        {
            await CheckConnect();
            CancellationTokenSource cancellationToken = new CancellationTokenSource();
            try
            {
                await WaitTask(() => _FTPCon.DeleteFileAsync(filename, cancellationToken.Token));
            }
            catch (RushCancelException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            catch (TimeoutException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Deletes the given remote directory through FluentFTP after reconnecting if needed. The
        /// permanent flag is not used.
        /// </summary>
        protected override async Task Delete_Empty_Dir(string dirname, bool permanent = false)
        {
            await CheckConnect();
            CancellationTokenSource cancellationToken = new CancellationTokenSource();
            try
            {
                await WaitTask(() => _FTPCon.DeleteDirectoryAsync(dirname, cancellationToken.Token));
            }
            catch (RushCancelException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            catch (TimeoutException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
        }

        public override async Task<bool> DirectoryExist(string remotePath)
        {
            List<RushFileInfo> fileInfos = null;
            // With the list cache on, a cached non-empty listing counts as proof that the
            // directory exists, and no server call is made.
            if (Options.Setting.UseListCache)
            {
                fileInfos = DirectoryCache.Instance().GetCahceList(remotePath, Server);
            }
            if (fileInfos == null || fileInfos.Count == 0)
            {
                CancellationTokenSource cancellationToken = new CancellationTokenSource();
                try
                {
                    fileInfos = await ListDir(remotePath);
                    // An empty listing does not by itself show that the directory exists, so the
                    // server is asked directly. Empty results are never cached, so each such check
                    // goes back to the server.
                    if (fileInfos.Count == 0)
                    {
                        var exist = await WaitTask(() => _FTPCon.DirectoryExistsAsync(remotePath, cancellationToken.Token));
                        return exist;
                    }
                    else
                    {
                        // A non-empty listing both answers the question and is stored in the cache
                        // for later lookups, even when the list cache setting is off.
                        DirectoryCache.Instance().AddCacheList(remotePath, fileInfos, Server);
                    }
                }
                catch (RushDirectoryNotFoundException ex)
                {
                    // ListDir turns 550 and 501 replies into this exception, which here means the
                    // directory is absent.
                    return false;
                }
                catch (RushCancelException ex)
                {
                    cancellationToken.Cancel();
                    throw;
                }
                catch (TimeoutException ex)
                {
                    cancellationToken.Cancel();
                    throw;
                }
            }

            return true;
        }

        /// <summary>
        /// Lists a remote directory as RushFileInfo entries, leaving out "." and "..", and sorts
        /// symbolic links into directory or file shortcuts by trying to list them. A 550 or 501
        /// reply to the listing itself becomes RushDirectoryNotFoundException.
        /// </summary>
        public override async Task<List<RushFileInfo>> ListDir(string dir)
        {
            await CheckConnect();
            List<RushFileInfo> files = new List<RushFileInfo>();
            CancellationTokenSource cancellationToken = new CancellationTokenSource();
            try
            {
                // Maps the listing setting: List forces LIST, NLIST forces a name-only listing,
                // and MLSD or any other value leaves FluentFTP on Auto to choose the command.
                FtpListOption ftpListOption = FtpListOption.Auto;
                if (Options.Setting.FTPListCommand == (int)FTPListCommand.List)
                {
                    ftpListOption = FtpListOption.ForceList;
                }
                else if (Options.Setting.FTPListCommand == (int)FTPListCommand.MLSD)
                {
                    ftpListOption = FtpListOption.Auto;
                }
                else if (Options.Setting.FTPListCommand == (int)FTPListCommand.NLIST)
                {
                    ftpListOption = FtpListOption.ForceNameList;
                }



                var items = await WaitTask(() => _FTPCon.GetListingAsync(dir, ftpListOption, cancellationToken.Token));
                foreach (var item in items)
                {
                    if (item.Name == "." || item.Name == "..")
                    {
                        continue;
                    }
                    // LastAccessTime reuses the modification time because the listing item carries
                    // no access time. Directories get a size of 0.
                    RushFileInfo file = new RushFileInfo
                    {
                        Name = item.Name,
                        LastWriteTime = item.Modified,
                        CreationTime = item.Created,
                        LastAccessTime = item.Modified,
                        Dir = item.Type == FtpFileSystemObjectType.Directory,
                        Size = item.Type == FtpFileSystemObjectType.Directory ? 0 : item.Size,
                    };
                    if (item.Type == FtpFileSystemObjectType.Link)
                    {
                        //尝试获取该软链接的目录内容
                        try
                        {
                            // The path is built by plain concatenation, so dir must end with a
                            // slash, as Login's WorkingDir does. For dir "/pub/" and a link named
                            // "latest", it lists "/pub/latest/". Success marks the entry as a
                            // directory shortcut; the listed items themselves are not used.
                            var linkitems = await WaitTask(() => _FTPCon.GetListingAsync(dir + item.Name + "/", ftpListOption, cancellationToken.Token));
                            file.Size = 0;
                            file.Dir = true;
                            file.ImageType = ImageType.DirShortCut;
                        }
                        catch (FtpCommandException ex)
                        {
                            // A 550 or 501 reply means the link cannot be listed as a directory,
                            // so it is kept as a file shortcut. Any other reply code drops the
                            // entry from the result.
                            if (ex.CompletionCode == "550" || ex.CompletionCode == "501")
                            {
                                file.Dir = false;
                                file.ImageType = ImageType.FileShortCut;
                            }
                            else
                            {
                                continue;
                            }
                        }
                        catch (Exception ex) when (!(ex is RushCancelException || ex is TimeoutException))
                        {
                            // Other failures also drop the entry. The filter excludes cancel and
                            // timeout, so those reach the outer handlers, which cancel the token.
                            continue;
                        }
                    }
                    files.Add(file);
                }
                return files;
            }
            catch (FtpCommandException ex)
            {
                // These replies to the listing command itself are reported as a missing directory,
                // and DirectoryExist relies on this to return false.
                if (ex.CompletionCode == "550" || ex.CompletionCode == "501")
                {
                    throw new RushDirectoryNotFoundException();
                }
                else
                {
                    throw ex;
                }
            }
            catch (RushCancelException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            catch (TimeoutException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            catch (Exception x)
            {

                throw x;
            }

        }

        /// <summary>
        /// Builds a new FluentFTP client; applies the encryption, timeout, parser, data mode,
        /// credential and charset settings; connects; and records the normalized working directory.
        /// base.Login runs first, and everything after it reads the Server property rather than the
        /// parameter.
        /// </summary>
        public override async Task Login(Server serverItem)
        {
            await base.Login(serverItem);
            // When ByPassLocalAddress returns true, a direct client is used. Otherwise the
            // server's proxy, if it has one, decides the client class.
            if (!await ByPassLocalAddress())
            {
                Models.Proxy rushProxy = Server.GetProxy();
                if (rushProxy == null)
                {
                    _FTPCon = new FtpClient();
                }
                else
                {
                    Log(LogLevel.Status, "{0} : {1}", Options.Lang[L.CONNECT_VIA_PROXY], rushProxy.Name);

                    ProxyInfo proxyInfo = new ProxyInfo();
                    proxyInfo.Host = rushProxy.Host;
                    proxyInfo.Port = rushProxy.Port;
                    proxyInfo.Credentials = new System.Net.NetworkCredential(rushProxy.Username, rushProxy.Password);
                    // HTTP proxies use the HTTP 1.1 proxy client; every other proxy type goes
                    // through SOCKS5.
                    if (rushProxy.Type == ProxyType.HTTP)
                    {
                        _FTPCon = new FtpClientHttp11Proxy(proxyInfo);
                    }
                    else
                    {
                        _FTPCon = new FtpClientSocks5Proxy(proxyInfo);
                    }
                }
            }
            else
            {
                _FTPCon = new FtpClient();
            }


            // PlainText and Explicit map to their FluentFTP modes; any other value means implicit
            // FTPS.
            if (Server.FTPEnryptMode == FTPEnryptMode.PlainText)
            {
                _FTPCon.EncryptionMode = FtpEncryptionMode.None;
            }
            else if (Server.FTPEnryptMode == FTPEnryptMode.Explicit)
            {
                _FTPCon.EncryptionMode = FtpEncryptionMode.Explicit;
            }
            else
            {
                _FTPCon.EncryptionMode = FtpEncryptionMode.Implicit;
            }
            // Allows TLS 1.0, 1.1 and 1.2.
            _FTPCon.SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
            // Certificate checks and library log output are routed to this class's handlers below.
            _FTPCon.ValidateCertificate += OnValidateCertificate;
            _FTPCon.OnLogEvent = OnFTPLogEvent;

            // The settings are in seconds and FluentFTP takes milliseconds, so 30 becomes 30000.
            _FTPCon.DataConnectionReadTimeout = Options.Setting.DataConnectionTimeOut * 1000;
            _FTPCon.ReadTimeout = Options.Setting.ConnectionTimeOut * 1000;

            _FTPCon.DataConnectionEncryption = Options.Setting.SSLOnData;

            // The stored integer is cast straight to FluentFTP's parser enum, so the setting
            // values must match that enum's numeric values.
            _FTPCon.ListingParser = (FtpParser)Options.Setting.FTPListParser;
            _FTPCon.Host = Server.Host;
            _FTPCon.Port = Server.Port;
            // Active selects AutoActive; Passive and any other value select AutoPassive.
            if (Options.Setting.FTPDataTransferMode == (int)FTPDataTransferMode.Active)
            {
                _FTPCon.DataConnectionType = FtpDataConnectionType.AutoActive;
            }
            else if (Options.Setting.FTPDataTransferMode == (int)FTPDataTransferMode.Passive)
            {
                _FTPCon.DataConnectionType = FtpDataConnectionType.AutoPassive;
            }
            else
            {
                _FTPCon.DataConnectionType = FtpDataConnectionType.AutoPassive;
            }

            String username, password;
            // Ask prompts for credentials at every login. A null name or password from the prompt
            // is treated as the user cancelling.
            if (Server.LoginType == LoginType.Ask)
            {
                Tuple<string, string> myTuple = await Rush.AskPassWord(Server);
                if (myTuple.Item1 == null || myTuple.Item2 == null)
                {
                    throw new RushCancelException();
                }
                username = myTuple.Item1;
                password = myTuple.Item2;
            }
            else if (Server.LoginType == LoginType.Anonymous)
            {
                username = "anonymous";
                password = "anonymous";
            }
            else
            {
                username = Server.Username;
                password = Server.Password;
            }
            _FTPCon.Credentials = new System.Net.NetworkCredential(username, password);
            // Turns off FluentFTP's global tracing; logging here goes through the OnLogEvent
            // handler set above.
            FtpTrace.EnableTracing = false;


            CancellationTokenSource cancellationToken = new CancellationTokenSource();
            try
            {
                // Charset 0 means UTF-8; any other value is a code page number passed to
                // Encoding.GetEncoding, for example 936. The encoding is set before connecting so
                // that the login exchange already uses it.
                if (Options.Setting.FTPCharset == 0)
                {
                    //使用UTF8 编码
                    _FTPCon.Encoding = System.Text.Encoding.UTF8;
                }
                else
                {
                    _FTPCon.Encoding = System.Text.Encoding.GetEncoding(Options.Setting.FTPCharset);
                }

                await WaitTask(() => _FTPCon.ConnectAsync(cancellationToken.Token));
                if (_FTPCon.IsEncrypted)
                {
                    Log(LogLevel.Status, "SSL {0}", Options.Lang[L.ENCRYPTION]);
                }
                // If UTF-8 was wanted but the server does not advertise the UTF8 feature, the
                // client falls back to the system default encoding for the rest of the session.
                if (Options.Setting.FTPCharset == 0 && !_FTPCon.HasFeature(FtpCapability.UTF8))
                {
                    _FTPCon.Encoding = System.Text.Encoding.Default;
                }

                // The trailing slash keeps paths uniform for concatenation: "/home/user" becomes
                // "/home/user/", while the root "/" is left as it is.
                WorkingDir = await WaitTask(() => _FTPCon.GetWorkingDirectoryAsync(cancellationToken.Token));
                //统一
                if (WorkingDir != "/")
                {
                    WorkingDir = WorkingDir + "/";
                }
            }
            catch (RushCancelException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            catch (TimeoutException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Turns FluentFTP log messages into the program's log levels by stripping the library's
        /// fixed prefixes. A response can span several lines, and each line is logged separately.
        /// Messages at other trace levels, such as verbose, are dropped unless they are commands or
        /// responses.
        /// </summary>
        private void OnFTPLogEvent(FtpTraceLevel ftpTrace, string message)
        {
            if (message.StartsWith("Response:"))
            {
                // Example: "Response: 230-Welcome", a newline, then "Response: 230 Done" logs
                // "230-Welcome" and then "230 Done". A line without the prefix is logged as it is,
                // trimmed.
                var index = message.IndexOf("\n");
                while (index != -1)
                {
                    var str = message.Substring(0, index);
                    if (str.StartsWith("Response:"))
                    {
                        str = str.Substring(9);
                    }
                    str = str.Trim();
                    Log(LogLevel.Response, str);
                    message = message.Substring(index + 1);
                    index = message.IndexOf("\n");
                }
                // The text after the last newline, or the whole message when there is no newline,
                // is logged the same way.
                if (message.StartsWith("Response:"))
                {
                    message = message.Substring(9);
                }
                message = message.Trim();
                Log(LogLevel.Response, message);
            }
            else if (message.StartsWith("Command:"))
            {
                // 8 is the length of "Command:", as 9 is of "Response:". The 10-character status,
                // warning and error prefixes below include their padding spaces.
                message = message.Substring(8);
                message = message.Trim();
                Log(LogLevel.Command, message);
            }
            else if (ftpTrace == FtpTraceLevel.Info)
            {
                if (message.StartsWith("Status:   "))
                {
                    message = message.Substring(10);
                }
                if (message.StartsWith("Warning:  "))
                {
                    message = message.Substring(10);
                }
                message = message.Trim();
                // Blank status lines are not logged.
                if (message != string.Empty)
                    Log(LogLevel.Status, message);
            }
            else if (ftpTrace == FtpTraceLevel.Error)
            {
                if (message.StartsWith("Error:    "))
                {
                    message = message.Substring(10);
                }
                message = message.Trim();
                if (message != string.Empty)
                    Log(LogLevel.Error, message);
            }
        }

        /// <summary>
        /// Logs the certificate issuer and accepts the certificate only when the platform reported
        /// no policy errors, so self-signed or mismatched certificates are refused.
        /// </summary>
        private void OnValidateCertificate(FtpClient control, FtpSslValidationEventArgs e)
        {
            Log(LogLevel.Status, "SSL Certificate Issuer: {0}", e.Certificate.Issuer);
            e.Accept = e.PolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Renames a remote path through FluentFTP after reconnecting if needed.
        /// </summary>
        public override async Task RenameFile(string oldname, string newname)
        {
            await CheckConnect();
            CancellationTokenSource cancellationToken = new CancellationTokenSource();
            try
            {
                await WaitTask(() => _FTPCon.RenameAsync(oldname, newname, cancellationToken.Token));
            }
            catch (RushCancelException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            catch (TimeoutException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
        }


        /// <summary>
        /// Opens a read stream that starts at Transfered bytes, so a resumed download restarts from
        /// there and 0 reads the whole file. OnDownloadFinish is the matching step that reads the
        /// server's closing reply.
        /// </summary>
        public override async Task<Stream> OnDownloadStart(TransferItem transferItem)
        {

            await CheckConnect();
            CancellationTokenSource cancellationToken = new CancellationTokenSource();
            try
            {
                var sourceStream = await WaitTask(() => _FTPCon.OpenReadAsync(transferItem.SourceName, transferItem.Transfered, cancellationToken.Token));
                return sourceStream;
            }
            catch (RushCancelException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            catch (TimeoutException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
        }


        public override async Task OnDownloadFinish(TransferItem transferItem)
        {
            //下载完成后等待返回数据
            CancellationTokenSource cancellationToken = new CancellationTokenSource();
            try
            {
                // Reads the reply the server sends after the data transfer, so that the control
                // connection is clear for the next command. Only then does the base class finish
                // the item. No reconnect is tried, since the reply belongs to this connection.
                await WaitTask(() => _FTPCon.GetReplyAsync(cancellationToken.Token));
            }
            catch (RushCancelException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            catch (TimeoutException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            await base.OnDownloadFinish(transferItem);
        }


        public override async Task OnUploadFinish(TransferItem transferItem)
        {

            //上传完成后等待返回数据
            CancellationTokenSource cancellationToken = new CancellationTokenSource();
            try
            {
                // As in OnDownloadFinish, the upload's completion reply is read before the base
                // class finishes the item.
                await WaitTask(() => _FTPCon.GetReplyAsync(cancellationToken.Token));
            }
            catch (RushCancelException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            catch (TimeoutException ex)
            {
                cancellationToken.Cancel();
                throw;
            }
            await base.OnUploadFinish(transferItem);
        }
    }
}
