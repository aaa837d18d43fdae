/*
 * Backs one pane of a two-pane file browser, local or remote, first or second, by driving an
 * AbstractClient and mirroring its results into bindable properties. Listing, renaming, deleting,
 * creating, traversing and remote login each wrap their client call in StartAction and StopAction.
 * Those two hold a one-slot semaphore, so at most one such call runs per pane at a time, and they
 * raise ActionEvent around it. Navigation runs from ChangeDir to ListDir, which serves from
 * DirectoryCache or falls back to Refresh. SetFileList then sorts off the calling thread and
 * rebuilds Items with a leading '..' entry. The lock-taking operations log failures through the
 * client instead of throwing, and file transfers are only queued with TransferManager.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Threading;
using FTPRushCore.Protocol;
using FTPRushCore.Models;
using FTPRushCore.Transfer;
using FTPRushCore.Cache;
using System.IO;
using FTPRushCore.Settings;

namespace FTPRushCore.ViewModels
{
    /// <summary>
    /// The constructor flags fix the pane's behaviour for its lifetime: _isLocal chooses which
    /// client slot Client uses and how paths count as absolute, and _isFirst chooses which sort and
    /// default-folder settings the pane reads and saves.
    /// </summary>
    public class FileViewModel : BaseModel
    {
        /// <summary>
        /// _isLocal is assigned only in the constructor, so the Client property reads and writes
        /// just one of these two fields, and the other stays null for the pane's lifetime.
        /// </summary>
        AbstractClient _remoteClient;
        AbstractClient _localClient;
        bool _isLocal;
        bool _isFirst;

        /// <summary>
        /// Awaited with true when an action starts and with false when it ends. With several
        /// handlers, invoking the multicast delegate returns only the last handler's Task, so the
        /// earlier handlers are not awaited. TraverseDirEventHandler also raises it with true but
        /// discards the Task.
        /// </summary>
        public event Func<object, bool, Task> ActionEvent;
        /// <summary>
        /// Raised by OnConnectEvent with the new connection state, after IsConnected and Title have
        /// been updated.
        /// </summary>
        public event EventHandler<bool> ConnectEvent;
        /// <summary>
        /// Raised after a successful remote login and carries the server's DefaultLocalPath for a
        /// subscriber to act on; nothing in this class handles it.
        /// </summary>
        public event EventHandler<string> SetLocalPathEvent;
        /// <summary>
        /// Raised from the CurrentDir setter on every assignment, including the empty string that
        /// Close sets.
        /// </summary>
        public event EventHandler<string> DirChangeEvent;

        /// <summary>
        /// IsConnected starts false, so SetTitle gives a remote pane the not-connected title and
        /// status text. The sort order comes from this pane's settings slot, which ReSortFileList
        /// writes back.
        /// </summary>
        public FileViewModel(bool local, bool bFirst)
        {
            _isLocal = local;
            _isFirst = bFirst;
            this.IsConnected = false;

            SetTitle();

            if (_isFirst)
            {
                this.SortType = Options.Setting.FirstSortType;
            }
            else
            {
                this.SortType = Options.Setting.SecondSortType;
            }
        }

        /// <summary>
        /// Null whenever there is no client, which is the case both before login and after Close.
        /// GetFileFilter checks for this; SetTitle reads Server only when IsConnected is true.
        /// </summary>
        public Server Server
        {
            get
            {
                if (Client == null) 
                    return null;

                return Client.Server;
            }
        }

        /// <summary>
        /// StartAction sets this true inside the lock and StopAction sets it false; Refresh and
        /// CancelCurrentAction read it without taking the lock.
        /// </summary>
        public bool IsActioning {get; set;}

        public bool IsConnected { get; set; }

        public AbstractClient Client
        {
            get
            {
                if (_isLocal)
                    return _localClient;
                else
                    return _remoteClient;
            }
            private set
            {
                if (_isLocal) 
                    _localClient = value;
                else
                    _remoteClient = value;
            }
        }

        /// <summary>
        /// ActionMsg is set before the wait, so a second caller replaces the message of the action
        /// still running while it waits for the semaphore. The semaphore is not reentrant, so
        /// calling another lock-taking method on the same pane between StartAction and StopAction
        /// would wait forever. For that reason Login calls ChangeDir only after Login_Server has
        /// released the lock.
        /// </summary>
        async Task StartAction(string actionMsg = "")
        {
            SetAction(actionMsg);
            await _lock.WaitAsync();
            IsActioning = true;

            if (ActionEvent != null)
                await ActionEvent(this, true);
        }

        /// <summary>
        /// Releases the lock last, after ActionEvent(false) has been awaited, so a waiting action
        /// starts only after the end notification. Every caller runs it in a finally block, which
        /// covers success, caught failures and early returns. A Release without a matching wait
        /// throws SemaphoreFullException, because the maximum count is one.
        /// </summary>
        async Task StopAction()
        {
            IsActioning = false;
          
            if (ActionEvent != null)
                await ActionEvent(this, false);
          
            _lock.Release();
        }

        /// <summary>
        /// IsConnected is updated before SetTitle because SetTitle reads Server only when
        /// connected. After Close has set Client to null, this order keeps SetTitle from
        /// dereferencing a null Server.
        /// </summary>
        void OnConnectEvent(object obj, bool connected)
        {
            this.IsConnected = connected;
            SetTitle();

            if (ConnectEvent != null)
                ConnectEvent(this, connected);
        }

        /// <summary>
        /// Mobile titles show Server.Name and desktop titles show Server.DisplayText. Only the
        /// disconnected remote case writes StatusText; a connected pane keeps whatever
        /// SetStatusText last wrote.
        /// </summary>
        public void SetTitle()
        {
            if (_isLocal)
            {
                Title = Options.Lang[L.LOCAL];
            }
            else
            {
                if (Rush.DeviceOS == DeviceOS.Android || Rush.DeviceOS == DeviceOS.iOS)
                {
                    if (this.IsConnected)
                        Title = Options.Lang[L.SERVER] + ":  " + Server.Name;
                    else
                        Title = Options.Lang[L.SERVER] + ":  " + Options.Lang[L.NOT_CONNECTED];
                }
                else
                {
                    if (this.IsConnected)
                        Title = Options.Lang[L.SERVER] + ":  " + Server.DisplayText;
                    else
                        Title = Options.Lang[L.SERVER] + ":  " + Options.Lang[L.NOT_CONNECTED];
                }

                if (!this.IsConnected)
                    StatusText = Options.Lang[L.NOT_CONNECTED];
            }
        }

        public void SetAction(string actionMsg)
        {
            this.ActionMsg = actionMsg;
        }

        #region Properties
       
        /// <summary>
        /// The displayed listing. When CurrentDir is not '/', its first entry is a synthetic '..'
        /// directory added by SetFileList and ReSortFileList. Sorting, status counts and CanEdit
        /// recognise that entry by its name.
        /// </summary>
        ObservableCollection<RushFileInfo> _itemList = new ObservableCollection<RushFileInfo>();
        /// <summary>
        /// Visited directories in visit order, oldest first. ChangeDir and ChangeDir_CheckFirst
        /// append to and trim it, DeleteDir removes a deleted path, and Close clears it.
        /// </summary>
        ObservableCollection<string> _recentDirList = new ObservableCollection<string>();
        /// <summary>
        /// The initial and maximum counts are both one, so at most one StartAction/StopAction
        /// bracket runs on this pane at a time, and other callers await inside StartAction.
        /// </summary>
        SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        string _statusText = string.Empty;
        string _currentDir = string.Empty;
        string _actionMsg = string.Empty;
        string _title = string.Empty;

        public string StatusText
        {
            get { return _statusText; }
            set
            {
                SetProperty(ref _statusText, value);
            }
        }

        /// <summary>
        /// FormatDirPath and FormatFilePath join relative paths onto this value by plain
        /// concatenation, and TraverseDir and TransferFile append names directly onto it, so it is
        /// expected to end with the directory separator.
        /// </summary>
        public string CurrentDir
        {
            get { return _currentDir; }
            set
            {
                SetProperty(ref _currentDir, value);
                if(DirChangeEvent != null)
                    DirChangeEvent(this, value);
            }
        }

        public string ActionMsg
        {
            get { return _actionMsg; }
            set
            {
                SetProperty(ref _actionMsg, value);
            }
        }

        public ObservableCollection<RushFileInfo> Items
        {
            get { return _itemList; }
            set { SetProperty(ref _itemList, value); }
        }

        public ObservableCollection<string> RecentDirs
        {
            get { return _recentDirList; }
            set {SetProperty(ref _recentDirList, value);}
        }

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        public SortType SortType { get; set; }

        /// <summary>
        /// select mirrors the Select property. select_all is the state that SelectAll toggles, and
        /// the Select setter primes it with the opposite value so the toggle lands on the requested
        /// one.
        /// </summary>
        bool select = false;
        bool select_all = false;

        public bool Select
        {
            get
            {
                return select;
            }
            // Example: setting true primes select_all to false, and SelectAll flips it to true and
            // marks every item. Setting false primes it to true, and the flip ends with every item
            // cleared.
            set
            {
                this.SetProperty(ref select, value);
                if (select)
                {
                    select_all = false;
                    SelectAll();
                }
                else
                {
                    select_all = true;
                    SelectAll();
                }
            }
        }

        /// <summary>
        /// Each call flips the shared flag, so two calls in a row first select and then clear
        /// everything. The '..' entry is marked along with the real entries.
        /// </summary>
        public void SelectAll()
        {
            select_all = !select_all;
            foreach(RushFileInfo file in Items)
            {
                file.IsSelected = select_all;
            }
        }

        /// <summary>
        /// Returns items in display order. Because SelectAll marks '..' too, the result can contain
        /// it; SetStatusText is where that entry is filtered out by name.
        /// </summary>
        public List<RushFileInfo> GetSelectedItems()
        {
            List<RushFileInfo> result = new List<RushFileInfo>();
            foreach (var item in Items)
            {
                if (item.IsSelected)
                    result.Add(item);
            }

            return result;
        }

        #endregion

        #region file sort

        /// <summary>
        /// Each comparer keeps directories and files in separate groups: ascending puts directories
        /// first, and descending reverses the whole comparison, so files come first. Equal sizes
        /// fall back to Name. Example with directories a and b of equal size and files x of 10
        /// bytes and y of 5: ascending gives a, b, y, x, and descending gives x, y, b, a.
        /// </summary>
        public void SortBySize(List<RushFileInfo> list, SortOrder sortOrder)
        {
            if (sortOrder == SortOrder.Ascending)
            {
                list.Sort(delegate (RushFileInfo f1, RushFileInfo f2)
                {
                    if ((f1.Dir && f2.Dir) || (!f1.Dir && !f2.Dir))
                    {
                        int result = f1.Size.CompareTo(f2.Size);
                        if (result == 0)
                            return f1.Name.CompareTo(f2.Name);
                        else
                            return result;
                    }
                    else if (f1.Dir && !f2.Dir)
                    {
                        return -1;
                    }
                    else
                        return 1;

                });
            }
            else
            {
                list.Sort(delegate (RushFileInfo f1, RushFileInfo f2)
                {
                    if ((f1.Dir && f2.Dir) || (!f1.Dir && !f2.Dir))
                    {
                        int result = f2.Size.CompareTo(f1.Size);
                        if (result == 0)
                            return f2.Name.CompareTo(f1.Name);
                        else
                            return result;
                    }
                    else if (f1.Dir && !f2.Dir)
                    {
                        return 1;
                    }
                    else
                        return -1;
                });
            }
        }

        /// <summary>
        /// Names are compared with string.CompareTo, which uses the current culture's ordering.
        /// Directories precede files when ascending and follow them when descending, as in
        /// SortBySize.
        /// </summary>
        public void SortByName(List<RushFileInfo> list, SortOrder sortOrder)
        {
            if (sortOrder == SortOrder.Ascending)
            {
                list.Sort(delegate (RushFileInfo f1, RushFileInfo f2)
                {
                    if ((f1.Dir && f2.Dir) || (!f1.Dir && !f2.Dir))
                    {
                        return f1.Name.CompareTo(f2.Name);
                    }
                    else if (f1.Dir && !f2.Dir)
                    {
                        return -1;
                    }
                    else
                        return 1;
                });
            }
            else
            {
                list.Sort(delegate (RushFileInfo f1, RushFileInfo f2)
                {
                    if ((f1.Dir && f2.Dir) || (!f1.Dir && !f2.Dir))
                    {
                        return f2.Name.CompareTo(f1.Name);
                    }
                    else if (f1.Dir && !f2.Dir)
                    {
                        return 1;
                    }
                    else
                        return -1;
                });
            }
        }

        /// <summary>
        /// Compares LastWriteTime and, when the times are equal, the name in the same direction, so
        /// entries with identical timestamps still come out in a fixed order.
        /// </summary>
        public void SortByDate(List<RushFileInfo> list, SortOrder sortOrder)
        {
            if (sortOrder == SortOrder.Ascending)
            {
                list.Sort(delegate (RushFileInfo f1, RushFileInfo f2)
                {
                    if ((f1.Dir && f2.Dir) || (!f1.Dir && !f2.Dir))
                    {
                        int result = f1.LastWriteTime.CompareTo(f2.LastWriteTime);
                        if (result == 0)
                            return f1.Name.CompareTo(f2.Name);
                        else
                            return result;
                    }
                    else if (f1.Dir && !f2.Dir)
                    {
                        return -1;
                    }
                    else
                        return 1;

                });
            }
            else
            {
                list.Sort(delegate (RushFileInfo f1, RushFileInfo f2)
                {
                    if ((f1.Dir && f2.Dir) || (!f1.Dir && !f2.Dir))
                    {
                        int result = f2.LastWriteTime.CompareTo(f1.LastWriteTime);
                        if (result == 0)
                            return f2.Name.CompareTo(f1.Name);
                        else
                            return result;
                    }
                    else if (f1.Dir && !f2.Dir)
                    {
                        return 1;
                    }
                    else
                        return -1;
                });
            }
        }

        /// <summary>
        /// Only Path.GetExtension is compared, including its dot, and a name without an extension
        /// yields an empty string, so such entries sort first when ascending. There is no name
        /// tie-break, and List.Sort is not stable, so entries sharing an extension can come out in
        /// any order.
        /// </summary>
        public void SortByType(List<RushFileInfo> list, SortOrder sortOrder)
        {
            if (sortOrder == SortOrder.Ascending)
            {
                list.Sort(delegate (RushFileInfo f1, RushFileInfo f2)
                {
                    if ((f1.Dir && f2.Dir) || (!f1.Dir && !f2.Dir))
                    {
                        string ext1 = Path.GetExtension(f1.Name);
                        string ext2 = Path.GetExtension(f2.Name);
                        return ext1.CompareTo(ext2);
                    }
                    else if (f1.Dir && !f2.Dir)
                    {
                        return -1;
                    }
                    else
                        return 1;

                });
            }
            else
            {
                list.Sort(delegate (RushFileInfo f1, RushFileInfo f2)
                {
                    if ((f1.Dir && f2.Dir) || (!f1.Dir && !f2.Dir))
                    {
                        string ext1 = Path.GetExtension(f1.Name);
                        string ext2 = Path.GetExtension(f2.Name);

                        return ext2.CompareTo(ext1);
                    }
                    else if (f1.Dir && !f2.Dir)
                    {
                        return 1;
                    }
                    else
                        return -1;
                });
            }
        }

        #endregion

        /// <summary>
        /// Returns null when there is no client; otherwise the connected Server supplies the
        /// filter.
        /// </summary>
        public RushFileFilter GetFileFilter(string name, bool isDir)
        {
            if (Server == null)
                return null;

            return Server.GetFileFilter(name, isDir);
        }

        /// <summary>
        /// Dispatches on SortType.sortBy, and a value that matches none of the four leaves the list
        /// in its input order. SetFileList and ReSortFileList run it on a worker thread, so it must
        /// not touch Items.
        /// </summary>
        public void Sort(List<RushFileInfo> list)
        {
            if (this.SortType.sortBy == SortBy.ByName)
                SortByName(list, this.SortType.sortOder);
            if (this.SortType.sortBy == SortBy.BySize)
                SortBySize(list, this.SortType.sortOder);

            if (this.SortType.sortBy == SortBy.ByDate)
                SortByDate(list, this.SortType.sortOder);

            if (this.SortType.sortBy == SortBy.ByType)
                SortByType(list, this.SortType.sortOder);
        }

        /// <summary>
        /// The list is copied first so that sorting does not reorder the caller's list, which may
        /// be the one DirectoryCache handed to ListDir. Sorting runs through Task.Run, and the
        /// Items updates after the await resume on the caller's synchronization context, if there
        /// is one.
        /// </summary>
        public async Task SetFileList(List<RushFileInfo> list)
        {
            list = new List<RushFileInfo>(list);
            await Task.Run(() => { Sort(list); });

            Items.Clear();

            // The root '/' gets no '..' entry; any other CurrentDir, including the empty string,
            // does.
            if (CurrentDir != "/")
            {
                RushFileInfo parentinfo = new RushFileInfo();
                parentinfo.Name = "..";
                parentinfo.Dir = true;

                Items.Add(parentinfo);
            }

            foreach (RushFileInfo info in list)
            {                    
                Items.Add(info);
            }
        }

        /// <summary>
        /// The new order is saved to this pane's settings slot before the empty check, so it still
        /// applies to the next listing when nothing is shown now.
        /// </summary>
        public async Task ReSortFileList(SortType sorttype)
        {
            this.SortType = sorttype;

            if (_isFirst)
            {
                Options.Setting.FirstSortType = this.SortType;

            }
            else
            {
                Options.Setting.SecondSortType = this.SortType;
            }

            if (Items.Count == 0)
                return;

            List<RushFileInfo> list = new List<RushFileInfo>();

            // '..' is left out of the sort so it cannot land among the directories; it is added
            // back at the top below.
            foreach (RushFileInfo rinfo in Items)
            {
                if (rinfo.Name != "..")
                    list.Add(rinfo);
            }

            await Task.Run(() => { Sort(list);});

            Items.Clear();

            if (CurrentDir != "/")
            {
                RushFileInfo parentinfo = new RushFileInfo();
                parentinfo.Name = "..";
                parentinfo.Dir = true;
                Items.Add(parentinfo);
            }

            foreach (var  info in list)
            {
               Items.Add(info);
            }
        }

        /// <summary>
        /// Start, File and every other state, including the Exit that TraverseDir and
        /// ManualTraverseDir send, change nothing. Only a Dir event puts the directory name into
        /// ActionMsg and raises ActionEvent(true), whose Task is not awaited here.
        /// </summary>
        public void TraverseDirEventHandler(object sender, QueueDirEvent e)
        {
            switch (e.State)
            {
                case QueueDirState.Start:
                case QueueDirState.File:
                    break;
                case QueueDirState.Dir:
                    SetAction(string.Format(Options.Lang[L.RETRIEVE_DIRECTORY] + " {0} ...", e.Name));
                    ActionEvent?.Invoke(this, true);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Does nothing while disconnected, which leaves the not-connected text written by SetTitle
        /// or Close. Directory sizes count toward the total as well. Example with '..', a directory
        /// of size 0 and files of 100 and 50 bytes: 2 files, 1 directory, and a total of 150 bytes
        /// passed through FormatBytes. In select mode only marked entries are counted.
        /// </summary>
        public void SetStatusText(bool selectMode)
        {
            if (!IsConnected)
            {
                return;
            }

            int count = 0;
            int ndir = 0;
            long total = 0;

            if (selectMode)
            {
                foreach (RushFileInfo info in Items)
                {
                    if (info.IsSelected)
                    {
                        if (info.Name == "..")
                            continue;

                        if (info.Dir)
                            ndir++;
                        else
                            count++;

                        total += info.Size;
                    }
                }

                StatusText = string.Format(Options.Lang[L.SELECT] + " {0} " + Options.Lang[L.FILES] + " " + Options.Lang[L.AND] + " {1} " + Options.Lang[L.DIRECTORIES] + " " + Options.Lang[L.TOTAL_SIZE] + " : {2}", count, ndir, total.FormatBytes());
            }
            else
            {
                foreach (RushFileInfo info in Items)
                {
                    if (info.Name == "..")
                        continue;

                    if (info.Dir)
                        ndir++;
                    else
                        count++;

                    total += info.Size;
                }

                StatusText = string.Format("{0} " + Options.Lang[L.FILES] + " " + Options.Lang[L.AND] + " {1} " + Options.Lang[L.DIRECTORIES] + " " + Options.Lang[L.TOTAL_SIZE] + " : {2}", count, ndir, total.FormatBytes());
            }
        }

        /// <summary>
        /// Bookmarks are expanded first through Rush.ProcessBookmarkInPath. A remote path counts as
        /// absolute only if it starts with '/', and a local one only when Rush.IsLocalAbsolutePath
        /// says so. Anything else is joined to CurrentDir without a separator: CurrentDir '/pub/'
        /// and 'docs' give '/pub/docs'. The '..' from ChangeDir becomes CurrentDir plus '..' in the
        /// same way, and the result is handed to Rush.FormatDir.
        /// </summary>
        public string FormatDirPath(string dirPath)
        {
            dirPath = Rush.ProcessBookmarkInPath(dirPath, Server);

            if (!_isLocal)
            {
                if (!dirPath.StartsWith("/"))
                    dirPath = CurrentDir + dirPath;
            }
            else
            {
                if (!Rush.IsLocalAbsolutePath(dirPath))
                    dirPath = CurrentDir + dirPath;
            }

            return Rush.FormatDir(dirPath);
        }

        /// <summary>
        /// Resolves the path the same way as FormatDirPath but finishes with Rush.FormatFile, so
        /// the result is treated as a file path.
        /// </summary>
        public string FormatFilePath(string filePath)
        {
            filePath = Rush.ProcessBookmarkInPath(filePath, Server);

            if (!_isLocal)
            {
                if (!filePath.StartsWith("/"))
                    filePath = CurrentDir + filePath;
            }
            else
            {
                if (!Rush.IsLocalAbsolutePath(filePath))
                    filePath = CurrentDir + filePath;
            }

            return Rush.FormatFile(filePath);
        }

        /// <summary>
        /// For a local pane, the current folder is saved as this pane's default before listing, and
        /// Login_Local reopens it next time if it still exists. With UseListCache on, a cached
        /// listing is shown without contacting the client. A cache miss, returned as null, goes
        /// through Refresh, whose ListDirAddCache also fills the cache.
        /// </summary>
        public async Task ListDir()
        {
            if ( !IsConnected)
            {
                return;
            }

            if (_isLocal)
            {
                if (_isFirst)
                    Options.Setting.DefaultFirstLocalFolder = this.CurrentDir;
                else
                    Options.Setting.DefaultSecondLocalFolder = this.CurrentDir;
            }

            List<RushFileInfo> list = null;

            if (Options.Setting.UseListCache)
                list = DirectoryCache.Instance().GetCahceList(this.CurrentDir, Server);
            if (list == null)
                await Refresh();
            else
            {
                await SetFileList(list);
            }
        }

        /// <summary>
        /// Both names are resolved against CurrentDir before the lock is taken. Failures are
        /// logged, not thrown, and Items is left as it is, so the visible list changes only on a
        /// later ListDir or Refresh.
        /// </summary>
        public async Task RenameFile(String oldname, String newname)
        {
            if ( !IsConnected)
            {
                return;
            }

            oldname = this.FormatFilePath(oldname);
            newname = this.FormatFilePath(newname);

            try
            {
                await StartAction(string.Format(Options.Lang[L.RENAME_FILE] + " {0} ...", oldname));
                Client.Log(LogLevel.Status, Options.Lang[L.START] + " " + Options.Lang[L.RENAME_FILE] + " {0} ...", oldname);

                await Client.RenameFile(oldname, newname);

                Client.Log(LogLevel.Status, Options.Lang[L.RENAME_FILE] + " {0} " + Options.Lang[L.SUCCESSFULLY] + ", " + Options.Lang[L.NEW_NAME] + " {1}", oldname, newname);
                // Reached only when the client's RenameFile returned without throwing, so the
                // cache never records a rename that failed.
                DirectoryCache.Instance().RenameFile(oldname, newname, Server);
            }
            catch (RushCancelException)
            {
                Client.Log(LogLevel.Status, Options.Lang[L.CANCEL] + " " + Options.Lang[L.RENAME_FILE] + " {0} ", oldname);
            }
            catch (TimeoutException)
            {
                Client.Log(LogLevel.Error, Options.Lang[L.RENAME_FILE] + " {0} " + Options.Lang[L.TIME_OUT], oldname);
            }
            catch (Exception e)
            {
                Client.Log(LogLevel.Error, e.Message);
            }
            finally
            {
                await StopAction();
            }
        }


        /// <summary>
        /// '..' is rejected before formatting, because FormatDirPath would otherwise turn it into
        /// CurrentDir plus '..'.
        /// </summary>
        public async Task RenameDir(String oldname, String newname)
        {
            if ( !IsConnected)
            {
                return;
            }

            if (oldname == "..")
                return;

            oldname = this.FormatDirPath(oldname);
            newname = this.FormatDirPath(newname);

            try
            {
                await StartAction(string.Format(Options.Lang[L.RENAME_DIRECTORY] + " {0} ...", oldname));
                Client.Log(LogLevel.Status, Options.Lang[L.START] + " " + Options.Lang[L.RENAME_DIRECTORY] + " {0} ...", oldname);

                await Client.RenameDir(oldname, newname);

                Client.Log(LogLevel.Status, Options.Lang[L.RENAME_DIRECTORY] + " {0} " + Options.Lang[L.SUCCESSFULLY] + ", " + Options.Lang[L.NEW_NAME] + " {1}", oldname, newname);
                DirectoryCache.Instance().RenameDir(oldname, newname, Server);
            }
            catch (RushCancelException)
            {
                Client.Log(LogLevel.Status, Options.Lang[L.CANCEL] + " " + Options.Lang[L.RENAME_DIRECTORY] + " {0} ", oldname);
            }
            catch (TimeoutException)
            {
                Client.Log(LogLevel.Error, Options.Lang[L.RENAME_DIRECTORY] + " {0} " + Options.Lang[L.TIME_OUT], oldname);
            }
            catch (Exception e)
            {
                Client.Log(LogLevel.Error, e.Message);
            }
            finally
            {
                await StopAction();
            }
        }


        /// <summary>
        /// permanent is passed to the client unchanged; after success the file is removed from the
        /// cache whatever its value.
        /// </summary>
        public async Task DeleteFile(String filename, bool permanent = false)
        {
            if ( !IsConnected)
            {
                return;
            }

            filename = this.FormatFilePath(filename);

            try
            {
                await StartAction(string.Format(Options.Lang[L.DELETE_FILE] + " {0} ...", filename));
                Client.Log(LogLevel.Status, Options.Lang[L.START] + " " + Options.Lang[L.DELETE_FILE] + " {0} ...", filename);
                await Client.DeleteFile(filename, permanent);
                Client.Log(LogLevel.Status, Options.Lang[L.DELETE_FILE] + " {0} " + Options.Lang[L.SUCCESSFULLY], filename);
                DirectoryCache.Instance().RemoveFile(filename, Server);
            }
            catch (RushCancelException)
            {
                Client.Log(LogLevel.Status, Options.Lang[L.CANCEL] + " " + Options.Lang[L.DELETE_FILE] + " {0} ", filename);
            }
            catch (TimeoutException)
            {
                Client.Log(LogLevel.Error, Options.Lang[L.DELETE_FILE] + " {0} " + Options.Lang[L.TIME_OUT], filename);
            }
            catch (Exception e)
            {
                Client.Log(LogLevel.Error, e.Message);
            }
            finally
            {
                await StopAction();
            }
        }

        /// <summary>
        /// After success the directory is dropped from the cache and from RecentDirs. The
        /// RecentDirs removal matches only the exact formatted string, in the form FormatDirPath
        /// produced when ChangeDir stored it.
        /// </summary>
        public async Task DeleteDir(String dir, bool permanent = false)
        {
            if ( !IsConnected)
            {
                return;
            }

            dir = this.FormatDirPath(dir);

            try
            {
                await StartAction(string.Format(Options.Lang[L.DELETE_DIRECTORY] + " {0} ...", dir));
                Client.Log(LogLevel.Status, Options.Lang[L.START] + " " + Options.Lang[L.DELETE_DIRECTORY] + " {0} ...", dir);              
                await Client.DeleteDir(dir, permanent);
                Client.Log(LogLevel.Status, Options.Lang[L.DELETE_DIRECTORY] + " {0} " + Options.Lang[L.SUCCESSFULLY], dir);
                DirectoryCache.Instance().RemoveDir(dir, Server);
                RecentDirs.Remove(dir);
            }
            catch (RushCancelException)
            {
                Client.Log(LogLevel.Error, Options.Lang[L.CANCEL] + " " + Options.Lang[L.DELETE_DIRECTORY] + " {0} ", dir);
            }
            catch (TimeoutException)
            {
                Client.Log(LogLevel.Error, Options.Lang[L.DELETE_DIRECTORY] + " {0} " + Options.Lang[L.TIME_OUT], dir);
            }
            catch (Exception e)
            {
                Client.Log(LogLevel.Error, e.Message);
            }
            finally
            {
                await StopAction();
            }
        }

        /// <summary>
        /// Uses the path as given, without FormatDirPath; ChangeDir_CheckFirst formats it before
        /// calling. A false result covers disconnected, cancelled, timed out, not found and any
        /// other failure alike, and each case except disconnected is logged. Returning from inside
        /// the try still runs the finally, so the lock is released before the caller sees the
        /// result.
        /// </summary>
        public async Task<bool> DirectoryExist(string dirname)
        {
            if ( !IsConnected)
            {
                return false;
            }

            try
            {
                await StartAction();

				return await Client.DirectoryExist(dirname);
            }
            catch (RushCancelException)
            {
                Client.Log(LogLevel.Error, Options.Lang[L.CANCEL] + " " + Options.Lang[L.LIST_DIRECTORY] + " {0} ", dirname);
                return false;
            }
            catch (TimeoutException)
            {
                Client.Log(LogLevel.Error, Options.Lang[L.LIST_DIRECTORY] + " {0} " + Options.Lang[L.TIME_OUT], dirname);
                return false;
            }
            catch (RushDirectoryNotFoundException)
            {
                Client.Log(LogLevel.Error, Options.Lang[L.DIRECTORY] + " {0} " + Options.Lang[L.NOT_FOUND], dirname);
                return false;
            }
            catch (Exception e)
            {
                Client.Log(LogLevel.Error, e.Message);
                return false;
            }
            finally
            {
                await StopAction();
            }
        }

        /// <summary>
        /// The '..' entry is never editable. On Android, nothing in the local root '/' is editable
        /// either, because the check applies to CurrentDir.
        /// </summary>
        public bool CanEdit(RushFileInfo info)
        {
            if (info.Name == "..")
                return false;

            if (_isLocal && Rush.DeviceOS == DeviceOS.Android && this.CurrentDir == "/")
                    return false;

            return true;
        }

        /// <summary>
        /// If another action is running, this returns without waiting and skips SetFileList, so a
        /// listing that ChangeDir cleared stays empty. On any failure the list stays empty as
        /// initialised, and SetFileList then shows only the '..' entry outside the root.
        /// SetFileList runs after StopAction, outside the lock.
        /// </summary>
        public async Task Refresh()
        {
            if (!IsConnected || IsActioning)
            {
                return;
            }

            List<RushFileInfo> list = new List<RushFileInfo>();

            try
            {
                await StartAction(string.Format(Options.Lang[L.LIST_DIRECTORY] + " {0} ...", this.CurrentDir));
                Client.Log(LogLevel.Status, Options.Lang[L.START] + " " + Options.Lang[L.LIST_DIRECTORY] + " {0} ...", this.CurrentDir);
                list = await Client.ListDirAddCache(this.CurrentDir);
                Client.Log(LogLevel.Status, Options.Lang[L.LIST_DIRECTORY] + " {0} " + Options.Lang[L.SUCCESSFULLY], this.CurrentDir);
            }
            catch (RushCancelException)
            {
                Client.Log(LogLevel.Error, Options.Lang[L.CANCEL] + " " + Options.Lang[L.LIST_DIRECTORY] + " {0} ", CurrentDir);
            }
            catch (TimeoutException)
            {
                Client.Log(LogLevel.Error, Options.Lang[L.LIST_DIRECTORY] + " {0} " + Options.Lang[L.TIME_OUT], CurrentDir);
            }
            catch (RushDirectoryNotFoundException)
            {
                Client.Log(LogLevel.Error, Options.Lang[L.DIRECTORY] + " {0} " + Options.Lang[L.NOT_FOUND], CurrentDir);
            }
            catch (Exception e)
            {
                Client.Log(LogLevel.Error, e.Message);
            }
            finally
            {
                await StopAction();
            }

            await SetFileList(list);
        }

        /// <summary>
        /// After success the new directory is added to the cache with DateTime.MinValue as its time
        /// argument; Items is not touched.
        /// </summary>
        public async Task CreateDirectory(String dirname)
        {
            if (!IsConnected)
            {
                return;
            }

            dirname = this.FormatDirPath(dirname);

            try
            {
                await StartAction(string.Format(Options.Lang[L.CREATE_DIRECTORY] + " {0} ...", dirname));
                Client.Log(LogLevel.Status, Options.Lang[L.START] + " " + Options.Lang[L.CREATE_DIRECTORY] + " {0} ...", dirname);
                await Client.CreateDirectory(dirname);
                Client.Log(LogLevel.Status, Options.Lang[L.CREATE_DIRECTORY] + " {0} " + Options.Lang[L.SUCCESSFULLY], dirname);
                DirectoryCache.Instance().AddDir(dirname, DateTime.MinValue, Server);
            }
            catch (RushCancelException)
            {
                Client.Log(LogLevel.Error, Options.Lang[L.CANCEL] + " " + Options.Lang[L.CREATE_DIRECTORY] + " {0} ", dirname);
            }
            catch (TimeoutException)
            {
                Client.Log(LogLevel.Error, Options.Lang[L.CREATE_DIRECTORY] + " {0} " + Options.Lang[L.TIME_OUT], dirname);
            }
            catch (Exception e)
            {
                Client.Log(LogLevel.Error, e.Message);
            }
            finally
            {
                await StopAction();
            }
        }

        /// <summary>
        /// All TransferItems are built before any traversal starts. They are then traversed one
        /// after another with the lock held for the whole run, so this pane accepts no other action
        /// until the last one finishes. Each target is the target pane's CurrentDir, or
        /// targetDirName when given, followed by the last part of the source and '/'. An exception
        /// is logged and ends the loop, and the remaining items are skipped. Only Client is
        /// checked, not IsConnected.
        /// </summary>
        public async Task TraverseDir(List<string> sourceDirList, FileViewModel targetFileViewModel, string targetDirName = null, bool bqueue = false)
        {
            if (Client == null || sourceDirList.Count == 0)
            {
                return;
            }

            try
            {
                await StartAction();

                List<TransferItem> list = new List<TransferItem>();

                TraverseDirEventHandler(this, new QueueDirEvent() { State = QueueDirState.Start, Name = string.Empty });

                foreach (string sDir in sourceDirList)
                {
                    string sourceDir = this.FormatDirPath(sDir);

                    string targetDir;

                    if (targetDirName == null)
                        targetDir = targetFileViewModel.CurrentDir + Rush.GetPathLastPart(sourceDir) + "/";
                    else
                        targetDir = targetDirName + Rush.GetPathLastPart(sourceDir) + "/";

                    TransferItem item = new TransferItem()
                    {
                        TransferType = TransferType.TransferDir,
                        TraverseDirQueueFile = bqueue,
                        SourceName = sourceDir,
                        TargetName = targetDir,
                        SourceServer = Server,
                        TargetServer = targetFileViewModel.Server
                    };

                    // An item excluded by the file filter is logged and left out of the list. The
                    // rest subscribe TraverseDirEventHandler, so each directory visited updates
                    // this pane's action message.
                    if (item.SkipTransfer())
                    {
                        item.LogStatus("{0}: {1}.", Options.Lang[L.SKIP_BY_FILE_FILTER], item.Name);
                        continue;
                    }

                    item.OnTraverseDirEvent += TraverseDirEventHandler;
                    list.Add(item);
                }

                foreach (TransferItem item in list)
                {
                    await Client.TraverseDir(item, item.SourceName, item.TargetName);
                }
            }
            catch (Exception e)
            {
                Client.Log(LogLevel.Error, e.Message);
            }
            finally
            {
                // The Exit event is sent in finally, so it follows Start even after a failure;
                // TraverseDirEventHandler ignores it.
                TraverseDirEventHandler(this, new QueueDirEvent() { State = QueueDirState.Exit, Name = string.Empty });
                await StopAction();
            }
        }


        /// <summary>
        /// Unlike TraverseDir, targetName is the full target directory. The target pane's
        /// FormatDirPath resolves it against that pane's CurrentDir, and nothing from the source is
        /// appended. An early return for a filtered item still passes through finally, which sends
        /// Exit and releases the lock.
        /// </summary>
        public async Task ManualTraverseDir(string sourceName, FileViewModel targetFileViewModel, string targetName, bool bqueue)
        {
            if (Client == null || string.IsNullOrEmpty(sourceName))
            {
                return;
            }

            try
            {
                await StartAction();
                TraverseDirEventHandler(this, new QueueDirEvent() { State = QueueDirState.Start, Name = string.Empty });

                sourceName = this.FormatDirPath(sourceName);
                targetName = targetFileViewModel.FormatDirPath(targetName);

                TransferItem item = new TransferItem()
                {
                    TransferType = TransferType.TransferDir,
                    TraverseDirQueueFile = bqueue,
                    SourceName = sourceName,
                    TargetName = targetName,
                    SourceServer = Server,
                    TargetServer = targetFileViewModel.Server
                };

                if (item.SkipTransfer())
                {
                    item.LogStatus("{0}: {1}.", Options.Lang[L.SKIP_BY_FILE_FILTER], item.Name);
                    return;
                }

                item.OnTraverseDirEvent += TraverseDirEventHandler;
                await Client.TraverseDir(item, item.SourceName, item.TargetName);
            }
            catch (Exception e)
            {
                Client.Log(LogLevel.Error, e.Message);
            }
            finally
            {
                TraverseDirEventHandler(this, new QueueDirEvent() { State = QueueDirState.Exit, Name = string.Empty });
                await StopAction();
            }
        }

        /// <summary>
        /// The displayed state is reset even when the pane is not connected. For a connected pane,
        /// the log line reads Server.DisplayText before Client is set to null, because Server is
        /// read through Client. OnConnectEvent then sets IsConnected to false before SetTitle, so
        /// the title code does not read the now-null Server.
        /// </summary>
        public async Task Close()
        {
            this.Items.Clear();
            this.RecentDirs.Clear();
            this.CurrentDir = string.Empty;
            this.StatusText = Options.Lang[L.NOT_CONNECTED];

            if (!IsConnected)
            {
                return;
            }
            await Client.Close();

            if (!_isLocal)
                Client.Log(LogLevel.Status, string.Format("{0} {1} {2}", Options.Lang[L.DISCONNECT], Server.DisplayText, Options.Lang[L.SUCCESSFULLY]));

            Client = null;

            this.OnConnectEvent(this, false);
        }

        /// <summary>
        /// Forwards the cancel to the client only while an action is running; with nothing in
        /// progress the request is dropped.
        /// </summary>
        public void CancelCurrentAction()
        {
            if (this.IsActioning && Client != null)
                Client.CancelCurrentAction();
        }

        /// <summary>
        /// Keeps a most-recent-last list of up to 10 server names: a known name moves to the end,
        /// and a new one is appended. Example: with 10 names stored and a new server, RemoveAt(0)
        /// drops the oldest and Add appends the new one, leaving 10 entries. An empty full name is
        /// not recorded.
        /// </summary>
        private async Task<bool> Login_Server(Server serverItem)
        {
            string fullName = SiteManager.SiteSetting.GetFullNameByServer(serverItem);

            if (fullName != string.Empty)
            {
                if(Options.Setting.LastConnectServerNameList.IndexOf(fullName) != -1)
                {
                    Options.Setting.LastConnectServerNameList.Remove(fullName);
                    Options.Setting.LastConnectServerNameList.Add(fullName);
                }
                else
                {
                    if (Options.Setting.LastConnectServerNameList.Count < 10)
                        Options.Setting.LastConnectServerNameList.Add(fullName);
                    else
                    {
                        Options.Setting.LastConnectServerNameList.RemoveAt(0);
                        Options.Setting.LastConnectServerNameList.Add(fullName);
                    }                    
                }
            }

            string strLoginMsg;

            if (Rush.DeviceOS == DeviceOS.Android || Rush.DeviceOS == DeviceOS.iOS)
            {
                strLoginMsg = Options.Lang[L.LOGIN] + " " + serverItem.Name + "\n" + serverItem.DisplayText;
            }
            else
            {
                strLoginMsg = Options.Lang[L.LOGIN] + " " + serverItem.DisplayText;
            }

            try
            {
                // The client is created after the lock is taken. If Login then fails, the new
                // client stays assigned to Client, and OnConnectEvent below marks the pane
                // disconnected.
                await StartAction(strLoginMsg + " ...");
                this.Client = ProtocolHelper.CreateProtocolClient(serverItem.Protocol);

                if (this._isFirst)
                    Client.SetLogFrom(LogFrom.First);
                else
                    Client.SetLogFrom(LogFrom.Second);

                this.Client.Log(LogLevel.Status, Options.Lang[L.START] + " " + strLoginMsg + " ...");
                await this.Client.Login(serverItem);
                this.Client.Log(LogLevel.Status, strLoginMsg + " " + Options.Lang[L.SUCCESSFULLY]);
                // The connected state is signalled inside the try, before the finally releases the
                // lock. The failure path signals disconnected only after the lock has been
                // released.
                OnConnectEvent(this, true);
                return true;
            }
            catch (RushCancelException)
            {
                Client.Log(LogLevel.Error, Options.Lang[L.CANCEL] + " " + strLoginMsg);
            }
            catch (Exception e)
            {
                Client.Log(LogLevel.Error, Options.Lang[L.ERROR] + " " + strLoginMsg + " " + e.Message);
            }
            finally
            {
                await StopAction();
            }

            OnConnectEvent(this, false);

            return false;
        }

        /// <summary>
        /// The remote home directory is the client's WorkingDir, which Login may have replaced with
        /// the server's DefaultRemotePath.
        /// </summary>
        public async Task ReturnToHomeDir()
        {
            if (this._isLocal)
                await this.ChangeDir(Rush.FileHelper.GetDefaultStartFolder());
            else
                await this.ChangeDir(this.Client.WorkingDir);
        }

        /// <summary>
        /// Takes no lock and has no try block, so a failure in the client's Login propagates to the
        /// caller without raising ConnectEvent. After connecting, it opens this pane's saved folder
        /// if that still exists, and otherwise the platform's default start folder.
        /// </summary>
        private async Task Login_Local(Server serverItem)
        {
            Client = ProtocolHelper.CreateProtocolClient(serverItem.Protocol);

            if (this._isFirst)
                Client.SetLogFrom(LogFrom.First);
            else
                Client.SetLogFrom(LogFrom.Second);

            await Client.Login(serverItem);
            OnConnectEvent(this, true);

            if (this._isFirst)
            {
                if (Rush.DirectoryExist(Options.Setting.DefaultFirstLocalFolder))
                {
                    await this.ChangeDir(Options.Setting.DefaultFirstLocalFolder);
                }
                else
                {
                    await this.ChangeDir(Rush.FileHelper.GetDefaultStartFolder());
                }
            }
            else
            {
                if (Rush.DirectoryExist(Options.Setting.DefaultSecondLocalFolder))
                {
                    await this.ChangeDir(Options.Setting.DefaultSecondLocalFolder);
                }
                else
                {
                    await this.ChangeDir(Rush.FileHelper.GetDefaultStartFolder());
                }
            }
        }

        /// <summary>
        /// Returns false when there is no client; otherwise the client decides for CurrentDir, and
        /// AllowUpload below follows the same pattern.
        /// </summary>
        public bool AllowDownload()
        {
            if (Client == null)
                return false;

            return Client.AllowDownload(this.CurrentDir);
        }

        public bool AllowUpload(bool isLocal)
        {
            if (Client == null)
                return false;

            return Client.AllowUpload(this.CurrentDir, isLocal);
        }

        /// <summary>
        /// A null server is ignored, and Server.Local is accepted only on a local pane. After a
        /// successful remote login, DefaultLocalPath is sent out through SetLocalPathEvent.
        /// DefaultRemotePath, if set, replaces the client's WorkingDir before the first ChangeDir.
        /// ChangeDir runs only after Login_Server has released the lock.
        /// </summary>
        public async Task Login(Server serverItem)
        {
            if (serverItem == null)
            {
                return;
            }

            if (serverItem == Server.Local && !this._isLocal)
            {
                return;
            }

            if (serverItem == Server.Local)
            {
                await Login_Local(serverItem);
            }
            else if (await Login_Server(serverItem))
            {
                if (!string.IsNullOrEmpty(serverItem.DefaultLocalPath))
                {
                    if(this.SetLocalPathEvent != null)
                        this.SetLocalPathEvent(this, serverItem.DefaultLocalPath);
                }
               
                if(!string.IsNullOrEmpty(serverItem.DefaultRemotePath))
                {
                    Client.WorkingDir = serverItem.DefaultRemotePath;
                }

                await this.ChangeDir(Client.WorkingDir);
            }
        }

        /// <summary>
        /// Nothing is transferred here; the item is handed to TransferManager in Queue state when
        /// bqueue is set, and in Waiting state otherwise. The target is the target pane's
        /// CurrentDir, or targetDirName, followed by the last part of the source. The size comes
        /// from the cache and is 0 when the source is not cached. There is no connection check and
        /// no lock.
        /// </summary>
        public void TransferFile(String souceName, FileViewModel targetFileViewModel, string targetDirName = null, bool bqueue = false)
        {
            souceName = this.FormatFilePath(souceName);

            String targetName;

            if (targetDirName == null)
                targetName = targetFileViewModel.CurrentDir + Rush.GetPathLastPart(souceName);
            else
                targetName = targetDirName + Rush.GetPathLastPart(souceName);

            RushFileInfo info = DirectoryCache.Instance().GetFileInfo(souceName, Server);

            TransferItem item = new TransferItem()
            {
                SourceServer = Server,
                TargetServer = targetFileViewModel.Server,
                SourceName = souceName,
                TargetName = targetName,
                TransferType = TransferType.TransferFile,
                TransferState = bqueue ? TransferState.Queue : TransferState.Waiting,
                Size = info == null ? 0 : info.Size
            };

            TransferManager.Instance().AddItem(item);
        }

        /// <summary>
        /// targetName is a full file path resolved by the target pane's FormatFilePath, so a
        /// relative name lands in that pane's CurrentDir; apart from that, the item is built as in
        /// TransferFile.
        /// </summary>
        public void ManualTransferFile(String souceName, FileViewModel targetFileViewModel, string targetName, bool bqueue)
        {
            souceName = this.FormatFilePath(souceName);
            targetName = targetFileViewModel.FormatFilePath(targetName);

            RushFileInfo info = DirectoryCache.Instance().GetFileInfo(souceName, Server);

            TransferItem item = new TransferItem()
            {
                SourceServer = Server,
                TargetServer = targetFileViewModel.Server,
                SourceName = souceName,
                TargetName = targetName,
                TransferType = TransferType.TransferFile,
                TransferState = bqueue ? TransferState.Queue : TransferState.Waiting,
                Size = info == null ? 0 : info.Size
            };

            TransferManager.Instance().AddItem(item);
        }


        /// <summary>
        /// Takes no lock itself; the lock is taken later inside ListDir's Refresh. Task.Delay(100)
        /// yields for about 100 ms between clearing Items and listing. When moving to '..', the
        /// name of the directory being left is remembered, so on desktop its row is selected after
        /// the listing; otherwise row 0 is selected.
        /// </summary>
        public async Task ChangeDir(string dir)
        {
            if (dir == null)
            {
                return;
            }

            int selectRow = 0;
            string lastPartDir = string.Empty;

            // This has to run before CurrentDir is reassigned below, because it reads the
            // directory being left.
            if (dir == "..")
            {
                lastPartDir = Rush.GetPathLastPart(CurrentDir);
            }

            dir = FormatDirPath(dir);
            this.Items.Clear();
          
            // Trimming happens only above 50 entries and before the add, so the list levels off at
            // 51: with 51 entries the oldest is removed and the new one appended. A directory
            // already present is neither added nor moved.
            if (!this.RecentDirs.Contains(dir))
            {
                if (this.RecentDirs.Count > 50)
                {
                    this.RecentDirs.RemoveAt(0);
                }

                this.RecentDirs.Add(dir);
            }
            
            // Assigning CurrentDir raises DirChangeEvent, and this value is what ListDir then
            // lists and, for a local pane, saves as the default folder.
            CurrentDir = dir;

            this.Items.Clear();
            await Task.Delay(100);

            await ListDir();
            this.SetStatusText(false);


            if (!String.IsNullOrEmpty(lastPartDir))
            {
                // If several entries share the name, the last match wins; with no match, selectRow
                // stays 0.
                foreach (RushFileInfo fi in Items)
                {
                    if (fi.Name == lastPartDir)
                    {
                        selectRow = Items.IndexOf(fi);
                    }
                }
            }

            // Row selection goes through the desktop main-window helper. It is skipped on Android
            // and iOS, and also when the listing is empty.
            if(Rush.DeviceOS != DeviceOS.Android && Rush.DeviceOS != DeviceOS.iOS)
            {
                if (this.Items.Count > 0)
                    Rush.MainWindowHelperImplementation.SetSelectedRow(selectRow);
            }           
        }

        /// <summary>
        /// Confirms the directory through DirectoryExist, which takes and releases the lock, before
        /// changing anything. If the directory is missing, Items, CurrentDir and RecentDirs are
        /// left unchanged and false is returned. Unlike ChangeDir, it does not reselect the row of
        /// the directory just left.
        /// </summary>
        public async Task<bool> ChangeDir_CheckFirst(string dir)
        {
            if (dir == null)
            {
                return false;
            }

            dir = FormatDirPath(dir);

            if (await DirectoryExist(dir))
            {
                this.Items.Clear();

                if (!this.RecentDirs.Contains(dir))
                {
                    if (this.RecentDirs.Count > 50)
                    {
                        this.RecentDirs.RemoveAt(0);
                    }

                    this.RecentDirs.Add(dir);
                }
                
                CurrentDir = dir;

                this.Items.Clear();
                await Task.Delay(100);

                await ListDir();
                this.SetStatusText(false);

                return true;
            }

            Client.Log(LogLevel.Error, Options.Lang[L.DIRECTORY] + " {0} " + Options.Lang[L.NOT_FOUND], dir);

            return false;
        }
    }
}
