/*
 * Script front end to the TransferManager singleton for adding, starting, stopping, removing,
 * loading and saving queue items. The four builders reject any null or empty server or path,
 * normalize the paths, and add a new TransferItem. The Transfer variants mark it Waiting and the
 * Queue variants mark it Queue, which is their only difference. Invalid input logs "Invalid
 * Parameter" and adds nothing, with no exception.
 */
using FTPRushCore.Transfer;
using FTPRushCore.Models;
using System.Collections.ObjectModel;

namespace FTPRushCore.Scripts
{
    public static class Transfer
    {        
        public static void Add(TransferItem transferItem)
        {
           // Adds the item as given, without the checks or path formatting the builders below
           // apply.
           TransferManager.Instance().AddItem(transferItem);
        }

        public static void Start()
        {
            TransferManager.Instance().StartProcess();
        }

        public static void Stop()
        {
            // Passes false to StopProcess, while Remove and RemoveAll both stop and remove their
            // items.
            TransferManager.Instance().StopProcess(false);
        }

        public static void Remove(TransferItem transferItem)
        {
            TransferManager.Instance().StopAndRemoveItem(transferItem);
        }

        public static void Remove(int index)
        {
            // Removes by integer index instead of by item.
            TransferManager.Instance().StopAndRemoveItem(index);
        }

        public static void RemoveAll()
        {
            TransferManager.Instance().StopAndRemoveAll();
        }

        public static ObservableCollection<TransferItem> GetItems()
        {
            return TransferManager.Instance().GetQueueItems();
        }

        public static void Load(string queueFile = null)
        {
            // A null file, the default, is passed on to LoadQueue unchanged, as Save does with
            // SaveQueue.
            TransferManager.Instance().LoadQueue(queueFile);
        }

        public static void Save(string queueFile = null)
        {
            TransferManager.Instance().SaveQueue(queueFile);
        }

        public static void TransferFile(Server sourceServer, Server targetServer, string sourceFile, string targetPath)
        {
            // Empty strings are rejected along with null, so an empty target never reaches
            // EndsWith.
            if (sourceServer == null  ||
                targetServer == null  ||
                string.IsNullOrEmpty(sourceFile) ||
                string.IsNullOrEmpty(targetPath))
            {
                Log.Error("Invalid Parameter");
                return;
            }

            sourceFile = Rush.FormatFile(sourceFile);

            // The trailing slash is tested on the raw argument before formatting: "/x/" is a
            // folder and gets the source's last path part appended, while "/x" is taken as the
            // full target file name.
            if (targetPath.EndsWith("/"))
            {
                targetPath = Rush.FormatDir(targetPath);
                targetPath += Rush.GetPathLastPart(sourceFile);
            }
            else
            {
                targetPath = Rush.FormatFile(targetPath);
            }

            TransferItem transferItem = new TransferItem
            {
                SourceServer = sourceServer,
                TargetServer = targetServer,
                SourceName = sourceFile,
                TargetName = targetPath,
                TransferType = TransferType.TransferFile,
                TransferState = TransferState.Waiting
            };

            TransferManager.Instance().AddItem(transferItem);
        }

        public static void QueueFile(Server sourceServer, Server targetServer, string sourceFile, string targetPath)
        {
            if (sourceServer == null ||
                targetServer == null ||
                string.IsNullOrEmpty(sourceFile) ||
                string.IsNullOrEmpty(targetPath))
            {
                Log.Error("Invalid Parameter");
                return;
            }

            sourceFile = Rush.FormatFile(sourceFile);

            if (targetPath.EndsWith("/"))
            {
                targetPath = Rush.FormatDir(targetPath);
                targetPath += Rush.GetPathLastPart(sourceFile);
            }
            else
            {
                targetPath = Rush.FormatFile(targetPath);
            }

            TransferItem transferItem = new TransferItem
            {
                SourceServer = sourceServer,
                TargetServer = targetServer,
                SourceName = sourceFile,
                TargetName = targetPath,
                TransferType = TransferType.TransferFile,
                TransferState = TransferState.Queue
            };

            TransferManager.Instance().AddItem(transferItem);
        }

        public static void TransferDir(Server sourceServer, Server targetServer, string sourceDir, string targetPath)
        {
            if (sourceServer == null ||
               targetServer == null ||
               string.IsNullOrEmpty(sourceDir) ||
               string.IsNullOrEmpty(targetPath))
            {
                Log.Error("Invalid Parameter");
                return;
            }

            sourceDir = Rush.FormatDir(sourceDir);

            // A trailing slash nests the source folder in the target, so source "/a/d" with target
            // "/x/" gives the formatted "/x/", then the last part of "/a/d", then a slash.
            if (targetPath.EndsWith("/"))
            {
                targetPath = Rush.FormatDir(targetPath);
                targetPath = targetPath + Rush.GetPathLastPart(sourceDir) + "/";
            }
            else
            {
                // Both branches format the target as a directory, and only the nesting differs.
                targetPath = Rush.FormatDir(targetPath);
            }

            TransferItem transferItem = new TransferItem
            {
                SourceServer = sourceServer,
                TargetServer = targetServer,
                SourceName = sourceDir,
                TargetName = targetPath,
                TransferType = TransferType.TransferDir,
                TransferState = TransferState.Waiting
            };

            TransferManager.Instance().AddItem(transferItem);
        }

        public static void QueueDir(Server sourceServer, Server targetServer, string sourceDir, string targetPath)
        {
            if (sourceServer == null ||
              targetServer == null ||
              string.IsNullOrEmpty(sourceDir) ||
              string.IsNullOrEmpty(targetPath))
            {
                Log.Error("Invalid Parameter");
                return;
            }

            sourceDir = Rush.FormatDir(sourceDir);

            // Follows the same folder rule as TransferDir; only the Queue state differs.
            if (targetPath.EndsWith("/"))
            {
                targetPath = Rush.FormatDir(targetPath);
                targetPath = targetPath + Rush.GetPathLastPart(sourceDir) + "/";
            }
            else
            {
                targetPath = Rush.FormatDir(targetPath);
            }

            TransferItem transferItem = new TransferItem
            {
                SourceServer = sourceServer,
                TargetServer = targetServer,
                SourceName = sourceDir,
                TargetName = targetPath,
                TransferType = TransferType.TransferDir,
                TransferState = TransferState.Queue
            };

            TransferManager.Instance().AddItem(transferItem);
        }        
    }
}
