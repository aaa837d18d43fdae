/*
 * Exposes the local file system through the AbstractClient interface, passing directory, file,
 * rename and timestamp calls straight to Rush helpers. Transfers go through streams:
 * OnDownloadStart opens the source for reading and OnUploadStart opens or creates the target, both
 * positioned at transferItem.Transfered so an interrupted transfer carries on where it stopped. No
 * state is kept between calls.
 */
using FTPRushCore.Models;
using FTPRushCore.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace FTPRushCore.Protocol.LocalFile
{
    [ProtocolAttribute("Local - Local File System", ServerProtocol.Local)]
    public class LocalFileService : AbstractClient
    {
        public override async Task CreateDirectory(string dirname)
        {
            await Rush.MkDirAsync(dirname);
        }
        public override async Task DeleteFile(string filename, bool permanent = false)
        {
            await Rush.DeleteFile(filename, permanent);
        }

        public override async Task DeleteDir(string dirname, bool permanent = false)
        {
            await Rush.DeleteDirectory(dirname, permanent);
        }

        public override async Task<List<RushFileInfo>> ListDir(string dir)
        {
            try
            {
                return await Rush.ListLocalDir(dir);
            }
            catch (DirectoryNotFoundException)
            {
                // Callers see RushDirectoryNotFoundException instead of the System.IO exception;
                // the original is not attached.
                throw new RushDirectoryNotFoundException();
            }
        }

        public override async Task<Stream> OnDownloadStart(TransferItem transferItem)
        {
            // The blocking open and seek run on the thread pool; the returned stream passes to the
            // caller, and FileShare.Read still lets other readers open the file.
            return await Task.Run(() =>
            {
                FileStream fileStream = Rush.OpenFileStream(transferItem.SourceName,
                        FileMode.Open, FileAccess.Read, FileShare.Read);
                // Resume point: with Transfered = 4096 the first read returns byte 4096 onward;
                // with 0 it reads from the start.
                fileStream.Seek(transferItem.Transfered, SeekOrigin.Begin);
                return fileStream;
            });
        }
        public override async Task<Stream> OnUploadStart(TransferItem transferItem)
        {
            return await Task.Run<Stream>(async () =>
            {
                // The target's parent directory is created first; a false result is reported as an
                // IOException with the localized message and the target name.
                if (!await Rush.MkDirAsync(Rush.GetPathPrefix(transferItem.TargetName)))
                {
                    throw new IOException(string.Format("{0}:{1}.",Options.Lang[L.INVALID_LOCAL_PATH],
                        transferItem.TargetName
                        ));
                }
                FileStream fileStream;
                // Only an existing file with some bytes already sent is reopened; an existing file
                // with Transfered = 0 goes to FileMode.Create and is truncated. FileShare.None
                // keeps other handles out while writing.
                if (Rush.FileExist(transferItem.TargetName) && transferItem.Transfered > 0)
                {
                    fileStream = Rush.OpenFileStream(transferItem.TargetName,
                        FileMode.Open, FileAccess.Write, FileShare.None);
                    fileStream.Seek(transferItem.Transfered, SeekOrigin.Begin);
                }
                else
                {
                    fileStream = Rush.CreateFileStream(transferItem.TargetName,
                        FileMode.Create, FileAccess.Write, FileShare.None);
                }
                return fileStream;
            });
        }
        public override bool AllowDownload(string dir)
        {
            // Only "/" on Linux is refused; any other directory, and "/" elsewhere, is allowed.
            return !(dir == "/" && Rush.DeviceOS == DeviceOS.Linux);
        }
        public override bool AllowUpload(string dir,bool isLocal)
        {
            // Same root check as AllowDownload; isLocal does not change the result.
            if (dir == "/" && Rush.DeviceOS == DeviceOS.Linux)
            {
                return false;
            }
            return true;
        }

        public override bool IsConnected()
        {
            //LocalFileSystem无法断开连接
            return true;
        }

        public override async Task RenameFile(string oldname, string newname)
        {
            await Rush.RenameFile(oldname, newname);
        }
        public override async Task RenameDir(string oldname, string newname)
        {
            await Rush.RenameDirectory(oldname, newname);
        }
        protected override async Task<Int64> GetServerFileSize(string filename)
        {
            var info = Rush.FileInfo(filename);
            // -1 marks a missing file, when FileInfo returns null.
            return info == null ? -1 : info.Size;
        }
        protected override async Task<DateTime> GetServerFileTime(string filename)
        {
            var info = Rush.FileInfo(filename);
            // DateTime.MinValue marks a missing file.
            return info == null ? DateTime.MinValue : info.LastWriteTime;
        }
        public override async Task<bool> SetServerFileTime(string filename, DateTime time)
        {
            Rush.ModifyFileTime(filename, time);
            // Returns true whenever ModifyFileTime returns without throwing.
            return true;
        }
    }
}
