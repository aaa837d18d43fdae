/*
 * Script commands for the second file pane. Every member fetches the active second view model from
 * Rush.MainWindowHelperImplementation anew on each call, so after a tab switch a script works on
 * the new tab's pane. Listing, directory and file operations go to that view model, while
 * connecting and disconnecting go to the separate remote view model. The transfer and queue
 * methods hand the active first view's model to the second view's transfer methods and differ only
 * in their final flag.
 */
using FTPRushCore.Models;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FTPRushCore.Scripts
{
    public static class SecondView
    {
        public static string CurrentDir()
        {
            return Rush.MainWindowHelperImplementation.GetActiveSecondViewModel().CurrentDir;
        }

        public static ObservableCollection<RushFileInfo> FileList()
        {
            return Rush.MainWindowHelperImplementation.GetActiveSecondViewModel().Items;
        }

        public static Server GetServer()
        {
            return Rush.MainWindowHelperImplementation.GetActiveSecondViewModel().Server;
        }

        public static async Task ChangeDir(string dir)
        {
            await Rush.MainWindowHelperImplementation.GetActiveSecondViewModel().ChangeDir(dir);
        }

        public static async Task CreateDir(string dir)
        {
            await Rush.MainWindowHelperImplementation.GetActiveSecondViewModel().CreateDirectory(dir);
        }

        public static async Task DeleteFile(string filename)
        {
            await Rush.MainWindowHelperImplementation.GetActiveSecondViewModel().DeleteFile(filename, false);
        }

        public static async Task DeleteDir(string filename)
        {
            await Rush.MainWindowHelperImplementation.GetActiveSecondViewModel().DeleteDir(filename, false);
        }

        public static async Task RenameFile(string oldname, string newname)
        {
            await Rush.MainWindowHelperImplementation.GetActiveSecondViewModel().RenameFile(oldname, newname);
        }

        public static async Task RenameDir(string oldname, string newname)
        {
            await Rush.MainWindowHelperImplementation.GetActiveSecondViewModel().RenameDir(oldname, newname);
        }

        /// <summary>
        /// Cancels through the second view model, not the remote one that Disconnect uses.
        /// </summary>
        public static void Cancel()
        {
            Rush.MainWindowHelperImplementation.GetActiveSecondViewModel().CancelCurrentAction();
        }

        public static async Task Disconnect()
        {
            // Closes only when connected, so calling this on an idle pane does nothing.
            if (Rush.MainWindowHelperImplementation.GetActiveSecondRemoteViewModel().IsConnected)
            {
                await Rush.MainWindowHelperImplementation.GetActiveSecondRemoteViewModel().Close();                
            }
        }

        public static async Task Connect(Server server)
        {
            // A local server needs no login, so the call returns before switching the pane or
            // closing anything.
            if (server == Server.Local)
            {
                return;
            }
            // The pane is switched to server mode first, then the remote view model is closed and
            // awaited before Login, so the login starts from a closed session.
            SwitchToServer();

            await Rush.MainWindowHelperImplementation.GetActiveSecondRemoteViewModel().Close();
            await Rush.MainWindowHelperImplementation.GetActiveSecondRemoteViewModel().Login(server);            
        }

        public static async Task Connect(string serverName)
        {
            // Site.GetServer maps the name through its site-path rules and logs an error on a
            // miss, so an unknown name returns here without connecting.
            Server server = Site.GetServer(serverName);
            if (server != null)
            {
                await Connect(server);
            }
        }

        public static void SwitchToLocal()
        {
            Rush.MainWindowHelperImplementation.SecondSwitchToLocal();
        }

        public static void SwitchToServer()
        {
            Rush.MainWindowHelperImplementation.SecondSwitchToServer();
        }

        public static void TransferFile(string filename)
        {
            // Passes the active first view model with null and false; QueueFile makes the same
            // call with true as the only difference.
            Rush.MainWindowHelperImplementation.GetActiveSecondViewModel().TransferFile(filename,
                                                    Rush.MainWindowHelperImplementation.GetActiveFirstViewModel(),
                                                    null,
                                                    false);
        }

        public static void TransferDir(string filename)
        {
            // TraverseDir takes a list of names, so the single directory is wrapped in a one-item
            // list.
            List<string> files = new List<string>();
            files.Add(filename);
            Rush.MainWindowHelperImplementation.GetActiveSecondViewModel().TraverseDir(files,
                                                    Rush.MainWindowHelperImplementation.GetActiveFirstViewModel(),
                                                    null, false);
        }

        public static void QueueFile(string filename)
        {
            Rush.MainWindowHelperImplementation.GetActiveSecondViewModel().TransferFile(filename,
                                                    Rush.MainWindowHelperImplementation.GetActiveFirstViewModel(),
                                                    null,
                                                    true);
        }

        public static void QueueDir(string filename)
        {
            List<string> files = new List<string>();
            files.Add(filename);
            Rush.MainWindowHelperImplementation.GetActiveSecondViewModel().TraverseDir(files,
                                                    Rush.MainWindowHelperImplementation.GetActiveFirstViewModel(),
                                                    null, true);
        }
    }
}
