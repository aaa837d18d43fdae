/*
 * Base class for remote file clients. Subclasses supply listing, delete, rename, mkdir, size
 * lookup and transfer-stream hooks, and this class builds larger operations on them: recursive
 * delete, path checks, file-info lookup through the shared DirectoryCache, and expanding a
 * directory into TransferManager items. Blocking network steps go through WaitTask, which races
 * the operation against a timeout and the shared cancel event that CancelCurrentAction sets. It
 * turns those two outcomes into TimeoutException or RushCancelException. Server holds the current
 * login and is passed as the key on every cache call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using FTPRushCore.Cache;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;

namespace FTPRushCore.Protocol
{
    public abstract class AbstractClient
    {
        /// <summary>
        /// Runs once, before the type is first used, and changes process-wide ServicePointManager
        /// settings. It limits the protocols to TLS 1.0–1.2 and adds the certificate callback below
        /// to the global handler.
        /// </summary>
        static AbstractClient() {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
        }

        /// <summary>
        /// Accepts a server certificate only when the platform reports no policy errors, so a name
        /// mismatch or an untrusted chain fails the connection.
        /// </summary>
        private static bool ValidateServerCertificate(Object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        protected const int WAIT_TIMEOUT = -1;
        protected const int WAIT_CANCEL = -2;
        protected const int WAIT_SUCCESS = 0;
        private LogFrom _logFrom = LogFrom.System; 

        /// <summary>
        /// Starts at the root and is not changed by any method here.
        /// </summary>
        public string WorkingDir {get;set;} = "/";

        public bool UsedForTransfer {get;set;} = false;
        public Server Server {get;set;} = new Server();
        /// <summary>
        /// Shared by WaitTask and Delay as the cancel signal. Because it is an AutoResetEvent, one
        /// Set releases exactly one waiter and then resets. A Set with nobody waiting stays pending
        /// and cancels the next wait at once.
        /// </summary>
        public EventWaitHandle _CurrentActionWaitHandle = new AutoResetEvent(false);
        
        /// <summary>
        /// Implementations return -1 when the file cannot be reached. GetDownloadFileInfo and
        /// GetUploadFileInfo map that to a null result.
        /// </summary>
        protected abstract Task<long> GetServerFileSize(string filename); // return -1 if navigate failed. 

        public abstract Task<List<RushFileInfo>> ListDir(string dir);
        public abstract Task DeleteFile(string filename, bool permanent = false);
        public abstract Task CreateDirectory(string dirname);
        public abstract Task RenameFile(string oldname, string newname);
        public abstract Task<Stream> OnDownloadStart(TransferItem transferItem);
        public abstract Task<Stream> OnUploadStart(TransferItem transferItem);
        public abstract bool IsConnected();

        /// <summary>
        /// 0x400 is 1024, so six factors give 2^60 bytes. Both sizes keep this default until a
        /// subclass sets them, and GetAvailableSpace reports them unchanged.
        /// </summary>
        protected double _diskSize = 0x400L * 0x400 * 0x400 * 0x400 * 0x400 * 0x400;
        protected double _availableSize = 0x400L * 0x400 * 0x400 * 0x400 * 0x400 * 0x400;

        public void SetLogFrom(LogFrom logFrom)
        {
            _logFrom = logFrom;
        }
        public void Log(LogLevel logLevel, string message)
        {
            Rush.Log(_logFrom, ProtocolHelper.GetProtocolFromType(this.GetType()).ToString(), logLevel, message);
        }
        /// <summary>
        /// If the format string and arguments don't match, string.Format throws, and the exception
        /// text is logged in place of the message. Logging therefore never throws here. The
        /// one-argument overload above does no formatting, so braces in its message stay literal.
        /// </summary>
        public void Log(LogLevel logLevel, string format, params object[] args)
        {
            string message;
            try
            {
                message = string.Format(format, args);
            }
            catch (Exception e)
            {
                message = e.Message;
            }
            Rush.Log(_logFrom, ProtocolHelper.GetProtocolFromType(this.GetType()).ToString(), logLevel, message);
        }

        /// <summary>
        /// Only records the server. TraverseDir compares this against the transfer's source server
        /// to decide whether to log in again.
        /// </summary>
        public virtual async Task Login(Server serverItem)
        {
            Server = serverItem;
        }

        /// <summary>
        /// Default answer comes from the directory cache only. An uncached file yields
        /// DateTime.MinValue, with no server round trip.
        /// </summary>
        protected virtual async Task<DateTime> GetServerFileTime(string filename)
        {
            RushFileInfo fileInfo = DirectoryCache.Instance().GetFileInfo(filename, Server);
            if (fileInfo != null)
            {
                return fileInfo.LastWriteTime;
            }
            return DateTime.MinValue;
        }
        public virtual async Task<bool> SetServerFileTime(string filename, DateTime time)
        {
            return false;
        }

        /// <summary>
        /// Lists first and then stores the result under Server. If ListDir throws, the cache is
        /// left untouched.
        /// </summary>
        public async Task<List<RushFileInfo>> ListDirAddCache(string dir)
        {
            List<RushFileInfo> filesInfo = await ListDir(dir);
            DirectoryCache.Instance().AddCacheList(dir, filesInfo, Server);
            return filesInfo;
        }

        public void CancelCurrentAction()
        {
            _CurrentActionWaitHandle.Set();
        }

        /// <summary>
        /// The timestamp is fetched only when PreserveTimeStamps is on. Otherwise Date keeps the
        /// TransferFileInfo default.
        /// </summary>
        public virtual async Task<TransferFileInfo> GetDownloadFileInfo(string filename)
        {
            TransferFileInfo fileInfo = new TransferFileInfo();
            long size = await GetServerFileSize(filename);
            if (size == -1)
            {
                return null;
            }

            fileInfo.Size = size;
            fileInfo.Name = Rush.GetPathLastPart(filename);
            if (Options.Setting.PreserveTimeStamps)
            {
                fileInfo.Date = await GetServerFileTime(filename);
            }

            return fileInfo;
        }
        
        /// <summary>
        /// Checks that the last part of path is a directory inside its parent. A cached parent
        /// listing is tried first. On a cache miss, or when the cached listing lacks the entry, the
        /// parent is listed live. Any listing error counts as "does not exist". The live result is
        /// not added to the cache.
        /// </summary>
        private async Task<bool> VerifyExistPath(string path)
        {
            List<RushFileInfo> listFileInfos = DirectoryCache.Instance().GetCahceList(Rush.GetPathPrefix(path), Server);
            if (listFileInfos != null)
            {
                if(listFileInfos.Exists(f=>f.Name == Rush.GetPathLastPart(path) && f.Dir))
                {
                    return true;
                }
                else
                {
                    try
                    {
                        listFileInfos = await ListDir(Rush.GetPathPrefix(path));
                        return listFileInfos.Exists(f=>f.Name == Rush.GetPathLastPart(path) && f.Dir);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }
            else
            {
                try
                {
                    listFileInfos = await ListDir(Rush.GetPathPrefix(path));
                    return listFileInfos.Exists(f=>f.Name == Rush.GetPathLastPart(path) && f.Dir);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Falls back to the server only on a cache miss. It then confirms each ancestor directory
        /// exists before listing the parent, and returns null at the first missing level.
        /// </summary>
        public async Task<RushFileInfo> GetFileInfo(string filename)
        {
            RushFileInfo moreInfo = DirectoryCache.Instance().GetFileInfo(filename, Server);
            if (moreInfo != null)
            {
                return moreInfo;
            }

            string path = Rush.GetPathPrefix(filename);
            
            //Detect Directory Exist
            //If the server does not support STAT command, change to full path LIST command until to the target.
            string[] subDirs = path.Split('/');
            string currentAbsolutePath = "/";
            // Empty segments come from the leading, trailing or doubled slashes. Each level builds
            // on the last, so a prefix of "/a/b" checks "/a/" and then "/a/b/", in that order.
            foreach (string subDir in subDirs)
            {
                if (subDir == string.Empty)
                {
                    continue;
                }
                string checkPath = currentAbsolutePath + subDir + "/";
                if (!await VerifyExistPath(checkPath))
                {
                    return null;
                }
                currentAbsolutePath = checkPath;
            }

            List<RushFileInfo> listFileInfos = await ListDir(path);
            // Returns null if the parent exists but holds no entry with that name.
            return listFileInfos.Find(f => f.Name == Rush.GetPathLastPart(filename));
        }
        /// <summary>
        /// Unlike the download variant, no timestamp is ever fetched.
        /// </summary>
        public virtual async Task<TransferFileInfo> GetUploadFileInfo(string filename)
        {
            TransferFileInfo fileInfo = new TransferFileInfo();
            long size = await GetServerFileSize(filename);
            if (size == -1)
            {
                return null;
            }

            fileInfo.Size = size;
            fileInfo.Name = Rush.GetPathLastPart(filename);

            return fileInfo;
        }
        /// <summary>
        /// True only when the setting is on, a host is set, the protocol is not OAuth-based, and
        /// the host resolves to a private or loopback IPv4 address. Resolution failures, including
        /// WaitTask timeout or cancel, yield false.
        /// </summary>
        protected async Task<bool> ByPassLocalAddress()
        {
            if (Options.Setting.ByPassLocalAddress && Server.Host != string.Empty && !ProtocolHelper.IsOAuthProtocol(Server.Protocol))
            {
                try
                {
                    string ip = await GetIPByHost(Server.Host);
                    return IsPrivateNetwork(ip);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        protected async Task<string> GetIPByHost(string host)
        {
            // Only the first IPv4 result is used. With no IPv4 address the method returns "",
            // which IsPrivateNetwork rejects.
            IPAddress[] ips = await WaitTask(() => {return Dns.GetHostAddressesAsync(host);});
            foreach (IPAddress ip in ips) 
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) 
                {
                    return ip.ToString();
                }
            }
            return "";
        }
        
        public virtual string GetUsername()
        {
            return this.Server.Username;
        }

        public virtual async Task RefreshUserInfo()
        {
            
        }
        public virtual Tuple<double, double> GetAvailableSpace()
        {
            return new Tuple<double, double>(this._diskSize, this._availableSize);
        }

        protected bool IsPrivateNetwork(string ipv4Address)
        {
            if (IPAddress.TryParse(ipv4Address, out IPAddress address))
            {
                byte[] bytes = address.GetAddressBytes();
                if (bytes[0] == 127)
                {
                    return true;
                }

                if (bytes[0] == 10)
                {
                    return true;
                }

                if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                {
                    return true;
                }

                if (bytes[0] == 192 && bytes[1] == 168)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The cache is read only when UseListCache is on, but a live listing is always written
        /// back. An empty directory still counts as existing. Only RushDirectoryNotFoundException
        /// means false; any other error propagates.
        /// </summary>
        public virtual async Task<bool> DirectoryExist(string remotePath)
        {
            List<RushFileInfo> listFileInfos = null;
            if (Options.Setting.UseListCache)
            {
                listFileInfos = DirectoryCache.Instance().GetCahceList(remotePath, Server);
            }

            if (listFileInfos == null)
            {
                try
                {
                    listFileInfos = await ListDir(remotePath);
                    
                    DirectoryCache.Instance().AddCacheList(remotePath, listFileInfos, Server);
                }
                catch (RushDirectoryNotFoundException)
                {
                    return false;
                }
            }

            return true;
        }
        

        protected virtual async Task Delete_Empty_Dir(string dirname, bool permanent = false)
        {
            await DeleteFile(dirname, permanent);
        }
        
        /// <summary>
        /// Post-order delete: children first, then the emptied directory itself. Without the
        /// appended '/', child paths would be joined without a separator. An empty dirname makes
        /// Last() throw InvalidOperationException.
        /// </summary>
        protected async Task Recursive_DeleteDir(string dirname, bool permanent = false)
        {
            if (dirname.Last() != '/')
            {
                dirname += "/";
            }
            List<RushFileInfo> listFiles = await this.ListDir(dirname);
            foreach (RushFileInfo info in listFiles)
            {
                // Some listings include the self and parent entries. Recursing into them would
                // loop or climb out of the tree.
                if (info.Name == "." || info.Name == "..")
                {
                    continue;
                }

                if (info.Dir)
                {
                    Log(LogLevel.Status, Options.Lang[L.START] + " " + Options.Lang[L.DELETE_DIRECTORY] + " {0} ...", dirname + info.Name);
                    await Recursive_DeleteDir(dirname + info.Name, permanent);
                    Log(LogLevel.Status, Options.Lang[L.DELETE_DIRECTORY] + " {0} " + Options.Lang[L.SUCCESSFULLY], dirname + info.Name);
                    // Cache entries are dropped only after the server delete has returned, so a
                    // failed delete leaves the cache as it was.
                    DirectoryCache.Instance().RemoveDir(dirname + info.Name, Server);
                }
                else
                {
                    Log(LogLevel.Status, Options.Lang[L.START] + " " + Options.Lang[L.DELETE_FILE] + " {0} ...", dirname + info.Name);
                    await DeleteFile(dirname + info.Name, permanent);
                    Log(LogLevel.Status, Options.Lang[L.DELETE_FILE] + " {0} " + Options.Lang[L.SUCCESSFULLY], dirname + info.Name);
                    DirectoryCache.Instance().RemoveFile(dirname + info.Name, Server);
                }
            }
            await Delete_Empty_Dir(dirname, permanent);

        }

        public virtual async Task DeleteDir(string dirname, bool permanent = false)
        {
            await Recursive_DeleteDir(dirname, permanent);
        }
        public virtual async Task RenameDir(string oldname, string newname)
        {
            await RenameFile(oldname, newname);
        }

        /// <summary>
        /// The parameter order is count, offset, but the call passes them to the stream as offset,
        /// count. The per-operation limit is DataConnectionTimeOut seconds converted to
        /// milliseconds.
        /// </summary>
        public async Task<int> ReadAsync(Stream stream, Byte[] buffer, int count, int offset)
        {
            int nRead = await WaitTask(() => { return stream.ReadAsync(buffer, offset, count); }, Options.Setting.DataConnectionTimeOut * 1000);
            return nRead;
        }
        /// <summary>
        /// Always writes from the start of buffer.
        /// </summary>
        public async Task WriteAsync(Stream stream, Byte[] buffer, int count)
        {
            await WaitTask(() => { return stream.WriteAsync(buffer, 0, count); }, Options.Setting.DataConnectionTimeOut * 1000);
        }

        /// <summary>
        /// Expands one source directory into queued TransferManager items, recursing into
        /// subdirectories. Both paths are normalized to end in '/' so names can be appended
        /// directly. Returns Failed on a missing directory; cancel and exhausted retries are
        /// thrown.
        /// </summary>
        public async Task<TransferState> TraverseDir(TransferItem transferItem, string sourceDir, string targetDir)
        {
            if (!sourceDir.EndsWith("/"))
            {
                sourceDir += "/";
            }

            if (!targetDir.EndsWith("/"))
            {
                targetDir += "/";
            }
            // New items are created in Queue state when TraverseDirQueueFile is set, otherwise in
            // Waiting state.
            TransferState taskState = TransferState.Waiting;
            if (transferItem.TraverseDirQueueFile)
            {
                taskState = TransferState.Queue;
            }
            transferItem.TraverseDirEvent(new QueueDirEvent{State = QueueDirState.Dir, Name = sourceDir});

            List<RushFileInfo> listFileInfo;
            int retryNumber = 0;
            while (true)
            {
                try
                {
                    // Logs in again when the item is marked TryAgain or this client is connected
                    // to a different server. Each retry iteration repeats this check.
                    if (transferItem.TransferState == TransferState.TryAgain)
                    {
                        await Login(transferItem.SourceServer);
                    }
                    else if(!this.Server.IsSameServer(transferItem.SourceServer))
                    {
                        await Login(transferItem.SourceServer);
                    }

                    listFileInfo = await ListDir(sourceDir);
                }
                catch (RushDirectoryNotFoundException)
                {
                    transferItem.LogError("{0}: {1}", Options.Lang[L.DIRECTORY_NOT_FOUND], sourceDir);
                    return TransferState.Failed;
                }
                catch (RushCancelException e)
                {
                    transferItem.LogError("{0}: {1} {2}", Options.Lang[L.TRANSFER_CANCELED], Options.Lang[L.RETRIEVE_DIRECTORY], transferItem.SourceName);
                    throw e;
                }
                catch (TimeoutException e)
                {
                    transferItem.LogError("{0} {1} {2}", Options.Lang[L.RETRIEVE_DIRECTORY], transferItem.SourceName, Options.Lang[L.TIME_OUT]);
                    // Retries are counted across both timeout and other errors. With
                    // ConnectionRetryNum = 2, attempts 1 and 2 fail with counts 1 and 2 and
                    // continue, and attempt 3 fails with count 3 > 2 and rethrows, so three
                    // attempts are made in all.
                    if (++retryNumber > Options.Setting.ConnectionRetryNum)
                    {
                        throw e;
                    }
                    continue;
                }
                catch (Exception e)
                {
                    transferItem.LogError(e.Message);
                    if (++retryNumber > Options.Setting.ConnectionRetryNum)
                    {
                        throw e;
                    }
                    continue;
                }
                break;
            }

            // An empty directory would otherwise produce no items at all, so it gets its own item
            // and is still recreated at the target.
            if (listFileInfo.Count == 0)
            {
                TransferItem newItem = new TransferItem
                {
                    TransferState = taskState,
                    TransferType = TransferType.TransferEmptyDir,
                    SourceName = sourceDir,
                    TargetName = targetDir,
                    SourceServer = transferItem.SourceServer,
                    TargetServer = transferItem.TargetServer,
                };
                TransferManager.Instance().AddItem(newItem);
            }
            else
            {
                foreach (var file in listFileInfo)
                {
                    if (file.Name == "." || file.Name == "..")
                    {
                        continue;
                    }

                    //Check skip transfer file
                    if (transferItem.GetTransferType() == TransferDirection.LocalToServer && transferItem.TargetServer.SkipTransfer(file.Name, file.Dir, transferItem.GetTransferType()))
                    {
                        continue;
                    }
                    else if (transferItem.GetTransferType() == TransferDirection.ServerToLocal && transferItem.SourceServer.SkipTransfer(file.Name, file.Dir, transferItem.GetTransferType()))
                    {
                        continue;
                    }
                    else if (transferItem.GetTransferType() == TransferDirection.ServerToServer)
                    {
                        if (transferItem.SourceServer.SkipTransfer(file.Name, file.Dir, transferItem.GetTransferType()) ||
                        transferItem.TargetServer.SkipTransfer(file.Name, file.Dir, transferItem.GetTransferType()))
                        {
                            continue;
                        }
                    }
                        
                    if (file.Dir)
                    {
                        // A failed subdirectory aborts the rest of this level at once. Items
                        // already added to TransferManager stay queued.
                        if (await TraverseDir(transferItem, sourceDir + file.Name + "/", targetDir + file.Name + "/") == TransferState.Failed)
                        {
                            return TransferState.Failed;
                        }
                    }
                    else
                    {
                        TransferItem newItem = new TransferItem
                        {
                            TransferState = taskState,
                            TransferType = TransferType.TransferFile,
                            Size = file.Size,
                            SourceName = sourceDir + file.Name,
                            TargetName = targetDir + file.Name,
                            SourceServer = transferItem.SourceServer,
                            TargetServer = transferItem.TargetServer,
                        };
                        TransferManager.Instance().AddItem(newItem);

                        transferItem.TraverseDirEvent(new QueueDirEvent{State = QueueDirState.File, Name = sourceDir + file.Name});
                    }

                }
            }

            return TransferState.Succeed;
        }
        public virtual Task<Stream> OnUploadContinue(TransferItem transferItem)
        {
            return null;
        }
        public virtual long GetUploadContinueSize(TransferItem transferItem)
        {
            return 0;
        }
        /// <summary>
        /// Percent is a fraction from 0 to 1. For example, 512 of 2048 bytes gives 0.25. A
        /// zero-size file counts as complete, which avoids dividing by zero.
        /// </summary>
        public virtual async Task OnDownloadFinish(TransferItem transferItem)
        {
            transferItem.Percent = transferItem.Size == 0 ? 1 : (float)transferItem.Transfered / transferItem.Size;
        }
        public virtual async Task OnUploadFinish(TransferItem transferItem)
        {
            transferItem.Percent = transferItem.Size == 0 ? 1 : (float)transferItem.Transfered / transferItem.Size;
        }

        public virtual bool AllowDownload(string dir)
        {
            return true;
        }

        public virtual bool AllowUpload(string dir, bool isLocal)
        {
            return true;
        }

        public virtual async Task OnCloseStream(Stream stream, bool bUpload)
        {
            stream.Close();
        }
        public virtual async Task Close()
        {
        }

        /// <summary>
        /// Starts func on a thread-pool thread and blocks that thread on the task's wait handle and
        /// the cancel event. The wait uses ConnectionTimeOut seconds when no timeout is passed. The
        /// task is index 0, so if both handles are signaled, WaitAny reports completion over
        /// cancel. On timeout or cancel the started task is not stopped here.
        /// </summary>
        protected async Task<T> WaitTask<T>(Func<Task<T>> func, int millisecondsTimeout = 0)
        {
            if (millisecondsTimeout == 0)
            {
                millisecondsTimeout = Options.Setting.ConnectionTimeOut * 1000;
            }

            int nret = 0;
            Task<T> taskRet = null;
            await Task.Run(()=>{
                taskRet = func();
                WaitHandle taskHandle = ((IAsyncResult)taskRet).AsyncWaitHandle;
                WaitHandle[] handles = new WaitHandle[2];
                handles[0] = taskHandle;
                handles[1] = _CurrentActionWaitHandle;
                nret = WaitHandle.WaitAny(handles, millisecondsTimeout);
                return;
            });

            if (nret == WaitHandle.WaitTimeout)
            {
                throw new TimeoutException();
            }
            else if (nret == 1)
            {
                throw new RushCancelException();
            }

            // Awaiting the finished task rethrows its own exception, if any.
            return await taskRet;
        }

        /// <summary>
        /// Behaves like the generic overload. In addition, when it gives up on timeout or cancel,
        /// endAction runs later in the background once the abandoned task completes. If that task
        /// faults, the await throws first and endAction is skipped.
        /// </summary>
        protected async Task WaitTask(Func<Task> func, int millisecondsTimeout = 0, Action endAction=null)
        {
            if (millisecondsTimeout == 0)
            {
                millisecondsTimeout = Options.Setting.ConnectionTimeOut * 1000;
            }
            int nret = 0;
            Task taskRet = null;
            await Task.Run(() =>
            {
                taskRet = func();
                WaitHandle taskHandle = ((IAsyncResult)taskRet).AsyncWaitHandle;
                WaitHandle[] handles = new WaitHandle[2];
                handles[0] = taskHandle;
                handles[1] = _CurrentActionWaitHandle;
                nret = WaitHandle.WaitAny(handles, millisecondsTimeout);
                return;
            });
            if (nret == WaitHandle.WaitTimeout)
            {
                if (endAction != null)
                {
                    Task.Run(async () => {
                        await taskRet;
                        endAction();
                    });
                }
                throw new TimeoutException(Options.Lang[L.TIME_OUT]);
            }
            else if (nret == 1)
            {
                if (endAction != null)
                {
                    Task.Run(async () => {
                        await taskRet;
                        endAction();
                    });
                }
                throw new RushCancelException();
            }

            await taskRet;
        }

        /// <summary>
        /// WaitOne returns true only if the cancel event was set before the delay ran out. For
        /// example, 1.5 seconds gives a 1500 ms wait, and an expired delay returns normally.
        /// </summary>
        public async Task Delay(double seconds)
        {
            bool b = await Task.Run(() => {
                return _CurrentActionWaitHandle.WaitOne((int)(1000 * seconds));
            });
            if (b)
            {
                throw new RushCancelException();
            }
        }

    }
}
