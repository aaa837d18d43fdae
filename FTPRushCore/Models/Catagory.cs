/*
 * Shared enumerations for transfers (direction, kind, state), drive image kinds, filter scope,
 * server protocol, login mode, handling of an existing target, the action after a queue finishes,
 * queue walking steps, FTP encryption, proxy type, the FTP listing command and the data connection
 * mode.
 */
using System.Collections.Generic;

namespace FTPRushCore.Models
{
    public enum TransferDirection
    {
        ServerToLocal,
        LocalToServer,
        ServerToServer,
        LocalToLocal,
    }

    public enum TransferType
    {
        Load,
        TransferFile,
        TransferEmptyDir,
        TransferDir,
    }

    public enum ImageType
    {
        None,
        DirShortCut,
        FileShortCut,
        Fixed,
        CDRom,
        Removable,
        Network,
    }

    public enum TransferState
    {
        Waiting,
        Running,
        Queue,
        TryAgain,
        Cancelled,
        Failed,
        Skipped,
        Succeed,
    }

    public enum FileFilterScope
    {
        FolderAndFile,
        Folder,
        File,
    }

    /// <summary>
    /// Values here are set explicitly, with None at -1 and Local at 0; the other enums in this file
    /// number from 0 in declaration order.
    /// </summary>
    public enum ServerProtocol
    {
        None = -1,
        Local = 0,
        FTP = 1,
        SFTP = 2,
        WingWeb = 3,
        DropBox = 4,
        GoogleDrive = 5,
        OneDrive = 6,
        AmazonS3 = 7,
        WebDAV = 8,
        Baidu = 9,
    }

    public enum LoginType
    {
        Anonymous,
        Normal,
        Ask
    }

    public enum TargetExist
    {
        Skip,
        Resume,
        Overwrite,
        Rename,
        Ask,
        Setting
    }

    public enum AfterQueueAction
    {
        None,
        Close,
        Suspend,
        Shutdown
    }

    public enum QueueDirState
    {
        Start,
        Dir,
        File,
        Exit
    }

    public enum FTPEnryptMode
    {
        PlainText,
        Implicit,
        Explicit,
    }

    public enum ProxyType
    {
        HTTP,
        SOCKS5,
    }

    public enum FTPListCommand
    {
        Auto,
        List,
        MLSD,
        NLIST,
    }

    public enum FTPDataTransferMode
    {
        Active,
        Passive,
        Auto,
    }
}
