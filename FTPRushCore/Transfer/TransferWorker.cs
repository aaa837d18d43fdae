/*
 * Moves one transfer item at a time from a source protocol client to a target protocol client,
 * handling single files, empty directories and whole directories. Transfer picks the kind of work,
 * replaces any client whose protocol no longer matches the item, and hands off to TransferFile,
 * TransferEmptyDir or TransferDir. A file goes through TransferFile_Internal, which logs in
 * through Connect, checks the source file and any existing target file, and settles on overwrite,
 * resume, rename or skip. The file is then copied either by server-to-server FXP or by a
 * read/write loop that throttles speed and resizes its chunk. Failures that close the clients come
 * back as TryAgain, and the outer methods retry after a delay up to the configured count.
 */
using FluentFTP;
using FTPRushCore.Cache;
using FTPRushCore.Models;
using FTPRushCore.Protocol;
using FTPRushCore.Protocol.FTP;
using FTPRushCore.Settings;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FTPRushCore.Transfer
{
    /// <summary>
    /// Holds the item being worked on and one client for each side. The clients can stay open
    /// across items, because Connect logs in again only when a side is disconnected or is bound to
    /// another server.
    /// </summary>
    class TransferWorker
    {
        /// <summary>
        /// Item currently being transferred. Each Transfer call replaces it, and every private
        /// method reads it instead of taking a parameter.
        /// </summary>
        private TransferItem __TransferItem;
        private AbstractClient _SourceClient;
        private AbstractClient _TargetClient;
        /// <summary>
        /// Chunk size in bytes for the copy loop. It starts at DefaultTransferBuffer kilobytes and
        /// moves in 10 KB steps between the minimum and maximum settings as speed changes. It
        /// belongs to the instance, so the size reached on one file carries over to the next.
        /// </summary>
        protected int bufferSize = Options.Setting.DefaultTransferBuffer * 1024;
        /// <summary>
        /// Static, so every worker shares it. Only one worker at a time resolves a conflict with an
        /// existing target file, which keeps the ask dialogs and any "always" choices from
        /// overlapping.
        /// </summary>
        private static SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// 随着传输速度的增加逐渐自动增大缓冲区（在最大缓冲区内）
        /// </summary>
        protected void IncreaseBuffer()
        {
            // Example with MaxTransferBuffer 64: 61,440 + 10,240 = 71,680, which exceeds 65,536,
            // so the size is clamped to 65,536 bytes.
            bufferSize += 10 * 1024;
            if (bufferSize > Options.Setting.MaxTransferBuffer * 1024)
            {
                bufferSize = Options.Setting.MaxTransferBuffer * 1024;
            }
        }

        /// <summary>
        /// 随着传输速度的降低逐渐自动减小缓冲区（在最小缓冲区内）
        /// </summary>
        protected void DecreaseBuffer()
        {
            // Example with MinimumTransferBuffer 8: 12,288 − 10,240 = 2,048, which is below 8,192,
            // so the size is raised back to 8,192 bytes.
            bufferSize -= 10 * 1024;
            if (bufferSize < Options.Setting.MinimumTransferBuffer * 1024)
            {
                bufferSize = Options.Setting.MinimumTransferBuffer * 1024;
            }
        }

        /// <summary>
        /// Servers of the item last given to the constructor or to Transfer.
        /// </summary>
        public Server SourceServer
        {
            get
            {
                return __TransferItem.SourceServer;
            }
        }

        public Server TargetServer
        {
            get
            {
                return __TransferItem.TargetServer;
            }
        }

        /// <summary>
        /// Creates clients for both sides from the item's protocols but does not log in. Connect
        /// logs in once a file or directory is actually handled.
        /// </summary>
        public TransferWorker(TransferItem transferItem)
        {
            __TransferItem = transferItem;
            _SourceClient = ProtocolHelper.CreateProtocolClient(__TransferItem.SourceServer.Protocol);
            _TargetClient = ProtocolHelper.CreateProtocolClient(__TransferItem.TargetServer.Protocol);
        }

        /// <summary>
        /// Closes both sides. The error paths call this so that the next attempt starts from closed
        /// clients and goes through Connect again.
        /// </summary>
        public async Task Close()
        {
            await _SourceClient.Close();
            await _TargetClient.Close();
        }

        /// <summary>
        /// Entry point for one item. The filter check runs before the item is stored, so a skipped
        /// item leaves the worker's previous item and clients untouched.
        /// </summary>
        public async Task<TransferState> Transfer(TransferItem transferItem)
        {
            if (transferItem.SkipTransfer())
            {
                transferItem.LogStatus("{0}: {1}.", Options.Lang[L.SKIP_BY_FILE_FILTER], transferItem.Name);
                return TransferState.Skipped;
            }

            __TransferItem = transferItem;
            __TransferItem.ResetTranfer();

            // A client is reused only while its protocol still matches the item; otherwise it is
            // closed and replaced. For example, an FTP client left from the last item gives way to
            // a new client when the next source uses another protocol.
            if (__TransferItem.SourceServer.Protocol != ProtocolHelper.GetClientProtocol(_SourceClient))
            {
                await _SourceClient.Close();
                _SourceClient = ProtocolHelper.CreateProtocolClient(transferItem.SourceServer.Protocol);
            }

            if (__TransferItem.TargetServer.Protocol != ProtocolHelper.GetClientProtocol(_TargetClient))
            {
                await _TargetClient.Close();
                _TargetClient = ProtocolHelper.CreateProtocolClient(transferItem.TargetServer.Protocol);
            }

            // Marks both clients as transfer connections and tags their log output as coming from
            // transfers.
            _SourceClient.SetLogFrom(LogFrom.Transfer);
            _TargetClient.SetLogFrom(LogFrom.Transfer);
            _SourceClient.UsedForTransfer = true;
            _TargetClient.UsedForTransfer = true;

            switch (__TransferItem.TransferType)
            {
                case TransferType.TransferFile:
                    return await TransferFile();
                case TransferType.TransferEmptyDir:
                    return await TransferEmptyDir();
                case TransferType.TransferDir:
                    return await TransferDir();
            }

            // A TransferType outside the three handled cases ends as Failed.
            return TransferState.Failed;
        }

        /// <summary>
        /// 速度限制：KB/s
        /// </summary>
        private int GetSpeedLimit(TransferItem transferItem)
        {
            // Values are in kilobytes per second, and 0 means no limit. Every direction other than
            // server-to-local and local-to-server, including server-to-server, uses the
            // server-to-server setting.
            TransferDirection transferType = transferItem.GetTransferType();

            switch (transferType)
            {
                case TransferDirection.ServerToLocal:
                    return Options.Setting.ServerToLocalSpeedLimit;
                case TransferDirection.LocalToServer:
                    return Options.Setting.LocalToServerSpeedLimit;
                default:
                    return Options.Setting.ServerToServerSpeedLimit;
            }
        }

        /// <summary>
        /// Copies the file through the two clients' streams, starting at the Transfered position
        /// set by TransferFile_Internal. Returns Succeed when the loop ends, or Cancelled if a
        /// throttle wait is interrupted; other errors propagate to TransferFile_Internal's
        /// handlers.
        /// </summary>
        private async Task<TransferState> TransferFile_Normal()
        {
            Stream sourceStream = null;
            Stream targetStream = null;

            try
            {
                sourceStream = await _SourceClient.OnDownloadStart(__TransferItem);

                try
                {
                    targetStream = await _TargetClient.OnUploadStart(__TransferItem);
                }
                catch (Exception exception)
                {
                    // An FTP command error or IO error when opening the upload is taken to mean
                    // the target directory is missing. The directory part of the target name is
                    // created and the upload is opened once more. If the directory part is empty,
                    // no second attempt is made.
                    if (exception is FtpCommandException || exception is System.IO.IOException)
                    {
                        /// 如果是因为目标目录不存在，则创建目标目录
                        string path = Rush.GetPathPrefix(__TransferItem.TargetName);
                        if (path != string.Empty)
                        {
                            await _TargetClient.CreateDirectory(path);
                            /// 重新上传文件
                            targetStream = await _TargetClient.OnUploadStart(__TransferItem);
                        }
                    }
                    else
                    {
                        // Any other error goes on to TransferFile_Internal's handlers.
                        throw exception;
                    }
                }

                // The read buffer is sized to the largest allowed chunk, so bufferSize can grow up
                // to the maximum during this call.
                byte[] buf = new byte[Options.Setting.MaxTransferBuffer * 1024];

                // beforDT and beforeTransfer mark where the current chunk started, for the
                // throttle. continueTransfer counts the bytes written into the current upload
                // segment when the target splits uploads into segments.
                DateTime beforDT = DateTime.Now;
                long beforeTransfer = __TransferItem.Transfered;
                long continueTransfer = 0;

                // Each pass moves one chunk: the bytes left in the file, cut to the rest of the
                // current upload segment if the target uses segments, then cut to bufferSize.
                while (__TransferItem.Transfered < __TransferItem.Size)
                {
                    long toread;

                    // A continue size of 0 means the target takes the whole file on one stream.
                    if (_TargetClient.GetUploadContinueSize(__TransferItem) == 0)
                    {
                        toread = __TransferItem.Size - __TransferItem.Transfered;
                    }
                    else
                    {
                        // Example: with a continue size of 1,048,576 and continueTransfer also at
                        // 1,048,576, toread is 0. A new upload stream is opened through
                        // OnUploadContinue, the segment counter is reset, and toread becomes
                        // 1,048,576 again.
                        toread = _TargetClient.GetUploadContinueSize(__TransferItem) - continueTransfer;
                        /// 重新建立连接
                        if (toread == 0)
                        {
                            targetStream = await _TargetClient.OnUploadContinue(__TransferItem);
                            continueTransfer = 0;
                            toread = _TargetClient.GetUploadContinueSize(__TransferItem) - continueTransfer;
                        }

                        // A segment never reads past the end of the file.
                        if (toread > __TransferItem.Size - __TransferItem.Transfered)
                        {
                            toread = __TransferItem.Size - __TransferItem.Transfered;
                        }
                    }

                    if (toread > bufferSize)
                    {
                        toread = bufferSize;
                    }

                    int size = 0;
                    int csize = 0;
                    // A read may return fewer bytes than requested, so this keeps reading until
                    // the whole chunk is in the buffer. Each read asks for the bytes still missing
                    // and passes the current fill position. The chunk is then written in one call.
                    while (size < toread)
                    {
                        csize = await _SourceClient.ReadAsync(sourceStream, buf, (int)toread - size, size);
                        size += csize;
                    }

                    await _TargetClient.WriteAsync(targetStream, buf, size);
                    continueTransfer += size;

                    // Transfered is the position in the file, including any resumed bytes.
                    // RealTransfered counts only bytes this loop actually moved, which the retry
                    // rule in TransferFile_Internal checks. Example: 262,144 of 1,048,576 bytes
                    // gives a Percent of 0.25.
                    __TransferItem.Transfered += size;
                    __TransferItem.RealTransfered += size;
                    __TransferItem.Percent = (float)__TransferItem.Transfered / __TransferItem.Size;

                    // Adds the chunk to the manager's running byte totals for the item's
                    // direction.
                    if (__TransferItem.GetTransferType() == TransferDirection.ServerToLocal)
                    {
                        TransferManager.Instance().Server_Local_Size += size;
                    }
                    else if (__TransferItem.GetTransferType() == TransferDirection.LocalToServer)
                    {
                        TransferManager.Instance().Local_Server_Size += size;
                    }
                    else if (__TransferItem.GetTransferType() == TransferDirection.ServerToServer)
                    {
                        TransferManager.Instance().Server_Server_Size += size;
                    }

                    /// 根据设定速度限制传输速度
                    TimeSpan timeSpan = DateTime.Now.Subtract(beforDT);
                    // eachTransfer is the chunk just moved, and timeSpan is the time it took,
                    // measured from after the previous pause.
                    long eachTransfer = __TransferItem.Transfered - beforeTransfer;

                    int speedLimit = GetSpeedLimit(__TransferItem);

                    if (speedLimit != 0)
                    {
                        //(bytes/1024)/KB/s = sec
                        double remainingSec = (double)eachTransfer / (speedLimit * 1024) - timeSpan.TotalSeconds;

                        if (remainingSec > 0.001)
                        {
                            // A wait longer than a second is capped at one second, and the chunk
                            // drops straight to the minimum so the following chunks are small. A
                            // wait of 0.01 s or less keeps the buffer size and only pauses.
                            if (remainingSec > 1)
                            {
                                remainingSec = 1;
                                bufferSize = 1024 * Options.Setting.MinimumTransferBuffer;
                            }
                            else if (remainingSec > 0.01)
                            {
                                DecreaseBuffer();
                            }

                            // A false result from Delay is treated as cancellation of the item.
                            if (!await __TransferItem.Delay(remainingSec))
                            {
                                return TransferState.Cancelled;
                            }
                        }
                        else if (remainingSec <= 0)
                        {
                            IncreaseBuffer();
                        }
                    }
                    else
                    {
                        // Without a limit, a chunk finished in under 0.05 s leads to larger
                        // chunks, and a slower one leads to smaller chunks.
                        if (timeSpan.TotalSeconds < 0.05)
                        {
                            IncreaseBuffer();
                        }
                        else
                        {
                            DecreaseBuffer();
                        }
                    }

                    // The timing window restarts after any pause, so the pause is not counted in
                    // the next chunk's time.
                    beforDT = DateTime.Now;
                    beforeTransfer = __TransferItem.Transfered;
                }


                // On the normal path, the streams are closed and both finish hooks run. The
                // references are then cleared so the finally block leaves them alone. If anything
                // threw earlier, the finally block closes whichever streams were opened.
                await _SourceClient.OnCloseStream(sourceStream, false);
                await _TargetClient.OnCloseStream(targetStream, true);

                await _SourceClient.OnDownloadFinish(__TransferItem);
                await _TargetClient.OnUploadFinish(__TransferItem);

                sourceStream = null;
                targetStream = null;
            }
            finally
            {
                if (sourceStream != null)
                {
                    _SourceClient.OnCloseStream(sourceStream, false);
                }

                if (targetStream != null)
                {
                    _TargetClient.OnCloseStream(targetStream, true);
                }
            }

            return TransferState.Succeed;
        }

        /// <summary>
        /// Copies a file server-to-server between two FTP servers. The casts rely on
        /// TransferFile_Internal calling this only when both sides are FTP.
        /// </summary>
        private async Task<TransferState> TransferFile_FXP()
        {
            try
            {
                FTPService sourceClient = (FTPService)_SourceClient;
                FTPService targetClient = (FTPService)_TargetClient;

                FtpStatus status = await sourceClient.FXPFile(__TransferItem, targetClient);

                // Success maps to Succeed. Failed closes both clients and maps to Failed, so it is
                // not retried. Any other status is reported as Skipped.
                if (status == FtpStatus.Success)
                {
                    return TransferState.Succeed;
                }
                else if (status == FtpStatus.Failed)
                {
                    /// 可能是因为连接断开导致的传输失败
                    await Close();
                    return TransferState.Failed;
                }
                else
                {
                    return TransferState.Skipped;
                }
            }
            catch (FtpException)
            {
                // An FTP exception closes the clients and asks the caller for a retry.
                await Close();

                return TransferState.TryAgain;
            }
        }

        /// <summary>
        /// Brings each side to a logged-in state for the current item's server. A disconnected
        /// client logs in; a connected client bound to a different server is closed and logs in
        /// again; a connection to the same server is kept.
        /// </summary>
        private async Task Connect()
        {
            if (!_SourceClient.IsConnected())
            {
                await _SourceClient.Login(__TransferItem.SourceServer);
            }
            else
            {
                if (!_SourceClient.Server.IsSameServer(__TransferItem.SourceServer))
                {
                    await _SourceClient.Close();
                    await _SourceClient.Login(__TransferItem.SourceServer);
                }
            }

            if (!_TargetClient.IsConnected())
            {
                await _TargetClient.Login(__TransferItem.TargetServer);
            }
            else
            {
                if (!_TargetClient.Server.IsSameServer(__TransferItem.TargetServer))
                {
                    await _TargetClient.Close();
                    await _TargetClient.Login(__TransferItem.TargetServer);
                }
            }
        }

        /// <summary>
        /// Prepares and runs one attempt at copying a file, returning the state that TransferFile
        /// uses to decide on a retry. It is re-entered by itself after a rename and by TransferFile
        /// after a TryAgain, so it resets the counters it fills in on every entry.
        /// </summary>
        private async Task<TransferState> TransferFile_Internal()
        {
            // Both clients get the item's cancel handle, so cancelling the item can interrupt
            // their waits.
            _SourceClient._CurrentActionWaitHandle = __TransferItem.CancelWaitHandle;
            _TargetClient._CurrentActionWaitHandle = __TransferItem.CancelWaitHandle;

            // The counters start at zero and are filled in below from the source and target file
            // information.
            __TransferItem.Transfered = 0;
            __TransferItem.LastTransfered = 0;
            __TransferItem.Size = 0;

            try
            {
                await Connect();

                TransferFileInfo sourceFileInfo = await _SourceClient.GetDownloadFileInfo(__TransferItem.SourceName);

                // A missing source file fails at once, without a retry.
                if (sourceFileInfo == null)
                {
                    __TransferItem.LogError("{0}: {1}.", Options.Lang[L.INVALID_SERVER_PATH], __TransferItem.SourceName);
                    return TransferState.Failed;
                }

                __TransferItem.Size = sourceFileInfo.Size;
                __TransferItem.SourceModifyTime = sourceFileInfo.Date;

                // The target's directory part must be non-empty. It is created when missing so the
                // upload has somewhere to go.
                string targetPath = Rush.GetPathPrefix(__TransferItem.TargetName);
                if (targetPath != string.Empty)
                {
                    bool exist = await _TargetClient.DirectoryExist(targetPath);

                    if (!exist)
                    {
                        await _TargetClient.CreateDirectory(targetPath);
                    }
                }
                else
                {
                    __TransferItem.LogError("{0}: {1}.", Options.Lang[L.INVALID_SERVER_PATH], __TransferItem.TargetName);
                    return TransferState.Failed;
                }

                /// 检查目标文件存在情况，需要处理
                TargetExist targetExist = TargetExist.Overwrite;
                // Overwrite is the default and is kept when no target file exists. Transfered then
                // stays 0 and the copy starts at the beginning.
                TransferFileInfo targetFileInfo = await _TargetClient.GetUploadFileInfo(__TransferItem.TargetName);

                if (targetFileInfo != null)
                {
                    // An existing target first counts as transferred up to its size; the branches
                    // below confirm or reset that.
                    __TransferItem.Transfered = targetFileInfo.Size;

                    // If both sizes are 0, the empty file is already in place.
                    if (__TransferItem.Transfered == 0 && __TransferItem.Size == 0)
                    {
                        return TransferState.Succeed;
                    }

                    // On a retry, no rule or prompt is used. A partial target with bytes already
                    // moved by an earlier attempt is resumed, a complete one counts as done, and
                    // anything else is rewritten from zero. Example: with Size 1,000, a 400-byte
                    // target and RealTransfered 400, copying resumes at byte 400.
                    if (__TransferItem.TransferState == TransferState.TryAgain)
                    {
                        /// 断点重传
                        if (__TransferItem.Transfered < __TransferItem.Size && __TransferItem.RealTransfered > 0)
                        {
                            targetExist = TargetExist.Resume;
                        }
                        /// 传输完成
                        else if (__TransferItem.Transfered == __TransferItem.Size && __TransferItem.RealTransfered > 0)
                        {
                            return TransferState.Succeed;
                        }
                        else
                        {
                            /// 覆盖传输
                            __TransferItem.Transfered = 0;
                            targetExist = TargetExist.Overwrite;
                        }
                    }
                    else
                    {
                        // The exist rule is applied under the shared lock, so prompts from several
                        // workers come one at a time.
                        await _lock.WaitAsync();
                        try
                        {
                            targetExist = __TransferItem.GetTargetExist(sourceFileInfo, targetFileInfo);

                            if (targetExist == TargetExist.Ask)
                            {
                                AskRet askRet = await Rush.GuiHelper.AskFileExistAction(sourceFileInfo, targetFileInfo);

                                targetExist = askRet.TaskExist;

                                // When "always" is chosen, the choice is recorded for the item's
                                // direction rather than for this file only.
                                if (askRet.Always)
                                {
                                    TransferManager.Instance().SetTargetExist(__TransferItem.GetTransferType(), targetExist);
                                }

                                if (targetExist == TargetExist.Skip)
                                {
                                    __TransferItem.LogStatus("{0}: {1}.", Options.Lang[L.USER_CHOOSE_SKIP], __TransferItem.TargetName);
                                    _lock.Release();
                                    return TransferState.Skipped;
                                }
                            }

                            // Resume rules: equal sizes mean the file is complete, so it is
                            // skipped. A target larger than the source, or one marked NoAppend,
                            // restarts from zero. Otherwise copying continues from the target's
                            // size; for example, 600 of 1,000 bytes resumes at 600.
                            if (targetExist == TargetExist.Resume)
                            {
                                if (targetFileInfo.Size == __TransferItem.Size)
                                {
                                    __TransferItem.LogStatus("{0}: {1}.", Options.Lang[L.SIZE_EQUAL_SKIP], __TransferItem.TargetName);
                                    _lock.Release();
                                    return TransferState.Skipped;
                                }
                                else if (targetFileInfo.Size > __TransferItem.Size || targetFileInfo.NoAppend)
                                {
                                    __TransferItem.Transfered = 0;
                                }
                                else
                                {
                                    __TransferItem.Transfered = targetFileInfo.Size;
                                }
                            }
                            else
                            {
                                if (targetExist == TargetExist.Rename)
                                {
                                    string newName = await Rush.GuiHelper.GetNewFileName(__TransferItem.TargetName);

                                    if (newName == null)
                                    {
                                        __TransferItem.LogStatus("{0}: {1}.", Options.Lang[L.USER_CHOOSE_SKIP], __TransferItem.TargetName);
                                        _lock.Release();
                                        return TransferState.Skipped;
                                    }

                                    // The new name keeps the original directory. The lock is
                                    // released before this method calls itself, because the new
                                    // name may also exist and the semaphore allows only one
                                    // holder; the nested call could not acquire it otherwise.
                                    __TransferItem.TargetName = targetPath + newName;
                                    _lock.Release();
                                    return await TransferFile_Internal();
                                }
                                else if (targetExist == TargetExist.Skip)
                                {
                                    __TransferItem.LogStatus("{0}: {1}.", Options.Lang[L.SKIP_BY_FILE_EXIST_RULE], __TransferItem.TargetName);
                                    _lock.Release();
                                    return TransferState.Skipped;
                                }
                                else
                                {
                                    // Overwrite, and any result not handled above, starts the copy
                                    // from zero.
                                    __TransferItem.Transfered = 0;
                                }
                            }
                        }
                        catch
                        {
                            // Releases the lock before rethrowing, so an error in the prompt or
                            // the rule does not leave other workers waiting.
                            _lock.Release();
                            throw;
                        }

                        _lock.Release();
                    }
                }

                // Percent is guarded for empty files to avoid dividing by zero.
                if (__TransferItem.Size != 0)
                {
                    __TransferItem.Percent = (float)__TransferItem.Transfered / __TransferItem.Size;
                }
                else
                {
                    __TransferItem.Percent = 0;
                }

                ///续传开始记录
                __TransferItem.LastTransfered = __TransferItem.Transfered;

                // FXP is used only when both servers are FTP and DirectFXP is on. Its result is
                // returned as is, without the size check below.
                if (__TransferItem.SourceServer.Protocol == ServerProtocol.FTP && __TransferItem.TargetServer.Protocol == ServerProtocol.FTP && Options.Setting.DirectFXP)
                {
                    return await TransferFile_FXP();
                }

                TransferState state = await TransferFile_Normal();

                if (state != TransferState.Succeed)
                {
                    return state;
                }

                // A successful loop must end with Transfered equal to Size. Otherwise the clients
                // are closed and the attempt is retried.
                if (__TransferItem.Transfered == __TransferItem.Size)
                {
                    __TransferItem.LogStatus("{0} {1} {2}", Options.Lang[L.TRANSFER], __TransferItem.Name, Options.Lang[L.SUCCESSFULLY]);
                    return TransferState.Succeed;
                }
                else
                {
                    await Close();
                    return TransferState.TryAgain;
                }
            }
            catch (RushCancelException)
            {
                // Cancellation clears the progress display, logs the cancellation, closes both
                // sides, and is not retried.
                __TransferItem.Percent = 0f;
                __TransferItem.Speed = 0;

                __TransferItem.LogError("{0}: {1} {2}", Options.Lang[L.TRANSFER_CANCELED], __TransferItem.TransferType.ToString(), __TransferItem.Name);

                await Close();
                return TransferState.Cancelled;
            }
            catch (TimeoutException e)
            {
                // Timeouts, IO errors and other exceptions are logged, close the clients, and
                // return TryAgain, leaving the retry limit to TransferFile.
                __TransferItem.LogError(e.Message.ToString());
                await Close();
                return TransferState.TryAgain;
            }
            catch (IOException e)
            {
                __TransferItem.LogError(e.Message.ToString());
                await Close();

                return TransferState.TryAgain;
            }
            catch (System.Net.WebException e)
            {
                // For an HTTP error, the response body is read and logged when there is one; if
                // reading it fails, the exception message is logged instead. The exception message
                // is then logged in every case.
                System.Net.HttpWebResponse response = e.Response as System.Net.HttpWebResponse;
                if (response != null)
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            try
                            {
                                using (StreamReader streamReader = new StreamReader(stream))
                                {
                                    string error = await streamReader.ReadToEndAsync();
                                    __TransferItem.LogError(error);
                                }
                            }
                            catch
                            {
                                __TransferItem.LogError(e.Message);
                            }
                        }
                    }
                }

                __TransferItem.LogError(e.Message.ToString());
                await Close();

                return TransferState.TryAgain;
            }
            catch (Exception e)
            {
                __TransferItem.LogError(e.Message.ToString());
                await Close();
                return TransferState.TryAgain;
            }
        }

        /// <summary>
        /// Creates one directory on the target. Only the target gets the cancel handle, although
        /// Connect still logs in on both sides.
        /// </summary>
        private async Task<TransferState> TransferEmptyDir_Internal()
        {
            try
            {
                _TargetClient._CurrentActionWaitHandle = __TransferItem.CancelWaitHandle;
                await Connect();
                await _TargetClient.CreateDirectory(__TransferItem.TargetName);

                return TransferState.Succeed;
            }
            catch (RushCancelException)
            {
                return TransferState.Cancelled;
            }
            catch (Exception e)
            {
                // Errors here are logged globally, not on the item, and end as TryAgain for the
                // retry loop in TransferEmptyDir.
                Rush.Log(LogFrom.Transfer, LogLevel.Error, e.Message);
                return TransferState.TryAgain;
            }
        }

        /// <summary>
        /// Runs the attempt and stores its state on the item. On TryAgain it waits ConnectionDelay
        /// and calls itself, until RetryNumber passes ConnectionRetryNum. Example: starting at 0
        /// with a limit of 3, the fourth TryAgain raises it to 4 and ends as Failed.
        /// </summary>
        private async Task<TransferState> TransferEmptyDir()
        {
            TransferState state = await TransferEmptyDir_Internal();

            __TransferItem.TransferState = state;

            if (state == TransferState.TryAgain)
            {
                __TransferItem.RetryNumber += 1;

                if (__TransferItem.RetryNumber > Options.Setting.ConnectionRetryNum)
                {
                    Rush.Log(LogFrom.Transfer, LogLevel.Error, string.Format("{0} {1} {2}", Options.Lang[L.CREATE_DIRECTORY], __TransferItem.TargetName, Options.Lang[L.FAILED]));

                    return TransferState.Failed;
                }
                else
                {
                    if (!await __TransferItem.Delay(Options.Setting.ConnectionDelay))
                    {
                        return TransferState.Cancelled;
                    }

                    return await TransferEmptyDir();
                }
            }
            else
            {
                if (state == TransferState.Succeed)
                {
                    // A created directory is added to the directory cache with the source time
                    // when timestamps are preserved and a time is known; otherwise it is added
                    // with DateTime.MinValue.
                    if (__TransferItem.SourceModifyTime != DateTime.MinValue && Options.Setting.PreserveTimeStamps)
                    {
                        DirectoryCache.Instance().AddDir(__TransferItem.TargetName, __TransferItem.SourceModifyTime, __TransferItem.TargetServer);
                    }
                    else
                    {
                        DirectoryCache.Instance().AddDir(__TransferItem.TargetName, DateTime.MinValue, __TransferItem.TargetServer);
                    }
                }

                return state;
            }
        }

        /// <summary>
        /// Walks the source directory through the source client's TraverseDir, mapping the source
        /// name to the target name, and stores the resulting state on the item. Any error other
        /// than cancellation is logged and ends as Failed, with no retry at this level.
        /// </summary>
        private async Task<TransferState> TransferDir()
        {
            try
            {
                _SourceClient._CurrentActionWaitHandle = __TransferItem.CancelWaitHandle;
                TransferState state = await _SourceClient.TraverseDir(__TransferItem, __TransferItem.SourceName, __TransferItem.TargetName);

                __TransferItem.TransferState = state;

                return state;
            }
            catch (RushCancelException)
            {
                return TransferState.Cancelled;
            }
            catch (Exception)
            {
                Rush.Log(LogFrom.Transfer, LogLevel.Error, string.Format("{0} {1} {2}", Options.Lang[L.TRANSFER], __TransferItem.SourceName, Options.Lang[L.FAILED]));

                return TransferState.Failed;
            }
        }

        /// <summary>
        /// Runs one file attempt and stores its state on the item, where a retry reads it. A stored
        /// TryAgain lets TransferFile_Internal resume a partial target instead of applying the
        /// exist rule.
        /// </summary>
        private async Task<TransferState> TransferFile()
        {
            TransferState state = await TransferFile_Internal();

            __TransferItem.TransferState = state;

            if (state == TransferState.Succeed)
            {
                // After success, the source time is set on the target when timestamps are
                // preserved. The cache gets that time only if the server accepted it, and
                // DateTime.MinValue otherwise. A failure here is logged, but the file still counts
                // as transferred.
                if (__TransferItem.SourceModifyTime != DateTime.MinValue && Options.Setting.PreserveTimeStamps)
                {
                    try
                    {
                        if (await _TargetClient.SetServerFileTime(__TransferItem.TargetName, __TransferItem.SourceModifyTime))
                        {
                            DirectoryCache.Instance().AddFile(__TransferItem.TargetName, __TransferItem.Size, __TransferItem.SourceModifyTime, __TransferItem.TargetServer);
                        }
                        else
                        {
                            DirectoryCache.Instance().AddFile(__TransferItem.TargetName, __TransferItem.Size, DateTime.MinValue, __TransferItem.TargetServer);
                        }
                    }
                    catch (Exception ex)
                    {
                        __TransferItem.LogError(ex.Message.ToString());
                        DirectoryCache.Instance().AddFile(__TransferItem.TargetName, __TransferItem.Size, DateTime.MinValue, __TransferItem.TargetServer);
                    }
                }
                else
                {
                    DirectoryCache.Instance().AddFile(__TransferItem.TargetName, __TransferItem.Size, DateTime.MinValue, __TransferItem.TargetServer);
                }

                // Counts the file in the manager's per-direction file totals.
                if (__TransferItem.GetTransferType() == TransferDirection.ServerToLocal)
                {
                    TransferManager.Instance().Server_Local_File++;
                }
                else if (__TransferItem.GetTransferType() == TransferDirection.LocalToServer)
                {
                    TransferManager.Instance().Local_Server_File++;
                }
                else if (__TransferItem.GetTransferType() == TransferDirection.ServerToServer)
                {
                    TransferManager.Instance().Server_Server_File++;
                }
            }

            // Uses the same retry scheme as TransferEmptyDir. Each TryAgain raises RetryNumber,
            // waits ConnectionDelay and calls this method again. Passing ConnectionRetryNum logs
            // the failure and returns Failed, and an interrupted wait returns Cancelled.
            if (state == TransferState.TryAgain)
            {
                __TransferItem.RetryNumber += 1;

                if (__TransferItem.RetryNumber > Options.Setting.ConnectionRetryNum)
                {
                    Rush.Log(LogFrom.Transfer, LogLevel.Error, string.Format("{0} {1} {2}", Options.Lang[L.TRANSFER], __TransferItem.SourceName, Options.Lang[L.FAILED]));

                    return TransferState.Failed;
                }
                else
                {
                    if (!await __TransferItem.Delay(Options.Setting.ConnectionDelay))
                    {
                        return TransferState.Cancelled;
                    }

                    return await TransferFile();
                }
            }
            else
            {
                return state;
            }
        }
    }
}
