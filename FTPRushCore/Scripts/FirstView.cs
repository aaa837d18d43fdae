/*
 * Gives scripts a static facade over the first file view. Every member looks up the active first
 * view model through Rush.MainWindowHelperImplementation on each call and forwards to it, so
 * results follow whichever first view is active at that moment. Reads return the view model's live
 * CurrentDir, Items and Server, and actions await its async operations. Connect switches the view
 * to server mode before closing and logging in. Transfer and Queue find a name in the current
 * listing and hand the file or directory to the active second view as the target.
 */
using FTPRushCore.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FTPRushCore.Scripts
{
    public static class FirstView
    {
        public static string CurrentDir()
        {
            return Rush.MainWindowHelperImplementation.GetActiveFirstViewModel().CurrentDir;
        }

        /// <summary>
        /// Get file and dir in current dir
        /// </summary>
        /// <returns></returns>
        public static System.Collections.ObjectModel.ObservableCollection<RushFileInfo> FileList()
        {
            // Returns the view model's collection object itself, so later listings in the view
            // show through the reference a script holds.
            return Rush.MainWindowHelperImplementation.GetActiveFirstViewModel().Items;
        }

        public static Server GetServer()
        {
            return Rush.MainWindowHelperImplementation.GetActiveFirstViewModel().Server;
        }


        //----------------view Action

        /// <summary>
        /// Change dir in current view
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        public async static Task ChangeDir(string dir)
        {
            await Rush.MainWindowHelperImplementation.GetActiveFirstViewModel().ChangeDir(dir);
        }

        public async static Task DeleteFile(string filename)
        {
            await Rush.MainWindowHelperImplementation.GetActiveFirstViewModel().DeleteFile(filename, false);
        }

        public async static Task DeleteDir(string dirname)
        {
            await Rush.MainWindowHelperImplementation.GetActiveFirstViewModel().DeleteDir(dirname, false);
        }

        public async static Task RenameFile(string oldname, string newname)
        {
            await Rush.MainWindowHelperImplementation.GetActiveFirstViewModel().RenameFile(oldname, newname);
        }

        public async static Task RenameDir(string oldname, string newname)
        {
            await Rush.MainWindowHelperImplementation.GetActiveFirstViewModel().RenameDir(oldname, newname);
        }

        public async static Task CreateDir(string dirname)
        {
            await Rush.MainWindowHelperImplementation.GetActiveFirstViewModel().CreateDirectory(dirname);
        }

        public async static Task Disconnect()
        {
            // Disconnect checks and closes the first remote view model, not the active first view
            // model that the other actions use, and does nothing when it reports no connection.
            if (Rush.MainWindowHelperImplementation.GetActiveFirstRemoteViewModel().IsConnected)
            {
                await Rush.MainWindowHelperImplementation.GetActiveFirstRemoteViewModel().Close();
            }
        }

        public static void Cancel()
        {
            Rush.MainWindowHelperImplementation.GetActiveFirstViewModel().CancelCurrentAction();
        }

        public async static Task Connect(Server server)
        {
            // Connecting to Server.Local returns at once without switching or closing anything;
            // local browsing goes through SwitchToLocal.
            if (server == Server.Local)
            {
                return;
            }
            // Steps run in this order: the first view is switched to server mode, then whatever
            // session the remote view model holds is closed, then Login is awaited with the given
            // server.
            SwitchToServer();
            await Rush.MainWindowHelperImplementation.GetActiveFirstRemoteViewModel().Close();
            await Rush.MainWindowHelperImplementation.GetActiveFirstRemoteViewModel().Login(server);
        }

        public async static Task Connect(string serverName)
        {
            // Resolves the name through Site.GetServer; an unknown name gives null, and the call
            // returns without connecting or reporting anything.
            var server = Site.GetServer(serverName);
            if (server != null)
            {
                await Connect(server);
            }
        }

        public static void SwitchToLocal()
        {
            Rush.MainWindowHelperImplementation.FirstSwitchToLocal();
        }

        public static void SwitchToServer()
        {
            Rush.MainWindowHelperImplementation.FirstSwitchToServer();
        }

        //transfer file from current view to another view
        public static void Transfer(string filename)
        {
            // Every listed item whose Name equals filename is handled, compared as exact,
            // case-sensitive strings; a name that is not in the current listing does nothing.
            foreach (var item in Rush.MainWindowHelperImplementation.GetActiveFirstViewModel().Items)
            {
                if (item.Name == filename)
                {
                    // A directory is wrapped in a one-element list and walked with TraverseDir,
                    // while a file goes straight to TransferFile; both target the active second
                    // view, and the trailing false is what differs from Queue.
                    if (item.Dir)
                    {
                        List<string> list = new List<string>();
                        list.Add(filename);
                        Rush.MainWindowHelperImplementation.GetActiveFirstViewModel().TraverseDir(list, Rush.MainWindowHelperImplementation.GetActiveSecondViewModel(), null, false);
                    }
                    else
                    {
                        Rush.MainWindowHelperImplementation.GetActiveFirstViewModel().TransferFile(filename, Rush.MainWindowHelperImplementation.GetActiveSecondViewModel(), null, false);
                    }
                }
            }
        }

        //add file to transfer queue
        public static void Queue(string filename)
        {
            // Matches items the same way as Transfer but passes true as the last argument to
            // TraverseDir and TransferFile, which is the only difference from Transfer.
            foreach (var item in Rush.MainWindowHelperImplementation.GetActiveFirstViewModel().Items)
            {
                if (item.Name == filename)
                {
                    if (item.Dir)
                    {
                        List<string> list = new List<string>();
                        list.Add(filename);
                        Rush.MainWindowHelperImplementation.GetActiveFirstViewModel().TraverseDir(list, Rush.MainWindowHelperImplementation.GetActiveSecondViewModel(), null, true);
                    }
                    else
                    {
                        Rush.MainWindowHelperImplementation.GetActiveFirstViewModel().TransferFile(filename, Rush.MainWindowHelperImplementation.GetActiveSecondViewModel(), null, true);
                    }
                }
            }
        }
    }
}
