/*
 * Runs the single queue of file transfers and keeps finished items in separate successful, failed
 * and skipped lists. Items come in through AddItem or AddItemRange, and ProcessQueue hands waiting
 * items to pooled workers until the configured maximum number of transfers is running. Each
 * finished transfer moves its item to a result list and then either starts more work or runs the
 * after-queue action. The queue is saved as JSON to queue.json in the settings folder on a
 * 5-second timer whenever it has changed. The shared _lock object guards the queue list across the
 * thread pool, timer and worker threads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Timers;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Cache;
using FTPRushCore.ViewModels;

using Newtonsoft.Json;

namespace FTPRushCore.Transfer
{
    public class TransferManager : BaseModel
    {
        /// <summary>
        /// Pool of workers. ProcessQueue compares its active count with the transfer limit, and
        /// DoTransferWork takes a worker from it and returns it.
        /// </summary>
        TransferWorkerList _TransferWokerList = new TransferWorkerList();
        /// <summary>
        /// Byte totals per direction. RefreshSpeed turns the change since the previous call into a
        /// smoothed bytes-per-second figure, and the Last_ values hold the totals seen at that
        /// call.
        /// </summary>
        public double Server_Local_Speed { get; set; }
        public long Server_Local_Size { get; set; }
        public long Last_Server_Local_Size { get; set; }
        public long Server_Local_File { get; set; }

        public double Local_Server_Speed { get; set; }
        public long Local_Server_Size { get; set; }
        public long Last_Local_Server_Size { get; set; }
        public long Local_Server_File { get; set; }

        public double Server_Server_Speed { get; set; }
        public long Server_Server_Size { get; set; }
        public long Last_Server_Server_Size { get; set; }
        public long Server_Server_File { get; set; }

        /// <summary>
        /// Backing field for ActiveCount. ResetActiveCount syncs it from the worker pool.
        /// </summary>
        int _activeCount = 0;

        private AfterQueueAction _afterQueueAction = AfterQueueAction.None;
        public AfterQueueAction AfterQueueAction
        {
            get { return _afterQueueAction; }
            set { SetProperty(ref _afterQueueAction, value); }
        }

        private TargetExist _serverToLocal = TargetExist.Ask;
        public TargetExist ServerToLocalAction
        {
            get { return _serverToLocal; }
            set { SetProperty(ref _serverToLocal, value); }
        }

        private TargetExist _localToServer = TargetExist.Ask;
        public TargetExist LocalToServerAction
        {
            get { return _localToServer; }
            set { SetProperty(ref _localToServer, value); }
        }

        private TargetExist _serverToServer = TargetExist.Ask;
        public TargetExist ServerToServerAction
        {
            get { return _serverToServer; }
            set { SetProperty(ref _serverToServer, value); }
        }

        private TargetExist _localToLocal = TargetExist.Ask;
        public TargetExist LocalToLocalAction
        {
            get { return _localToLocal; }
            set { SetProperty(ref _localToLocal, value); }
        }

        /// <summary>
        /// Any direction that is not one of the first three gets the local-to-local setting.
        /// </summary>
        public TargetExist GetTargetExist(TransferDirection transferType)
        {
            if (transferType == TransferDirection.ServerToLocal)
            {
                return _serverToLocal;
            }
            if (transferType == TransferDirection.LocalToServer)
            {
                return _localToServer;
            }
            if (transferType == TransferDirection.ServerToServer)
            {
                return _serverToServer;
            }
            return _localToLocal;
        }

        /// <summary>
        /// Writes the fields directly rather than through the properties, so no property-changed
        /// notification is raised here.
        /// </summary>
        public void SetTargetExist(TransferDirection transferType, TargetExist targetExist)
        {
            if (transferType == TransferDirection.ServerToLocal)
            {
                _serverToLocal = targetExist;
            }
            else if (transferType == TransferDirection.LocalToServer)
            {
                _localToServer = targetExist;
            }
            else if (transferType == TransferDirection.ServerToServer)
            {
                _serverToServer = targetExist;
            }
            else
            {
                _localToLocal = targetExist;
            }
        }

        /// <summary>
        /// Result lists. Items reach them through MoveTo*View or AddItem, and the Reset* methods
        /// send them back to the queue.
        /// </summary>
        TransferItemCollection _failed_item_list = new TransferItemCollection();
        TransferItemCollection _successful_item_list = new TransferItemCollection();
        TransferItemCollection _skipped_item_list = new TransferItemCollection();
        /// <summary>
        /// Monitor locks are reentrant, so methods holding this lock can call AddItem or
        /// ProcessQueue, which lock it again on the same thread.
        /// </summary>
        readonly object _lock = new object();
        /// <summary>
        /// Assigned only by LoadQueue, which the constructor calls. It is never left null after
        /// construction.
        /// </summary>
        TransferItemCollection _queue_item_list;

        private DateTime _lastTime = DateTime.Now;
        /// <summary>
        /// Each timer starts when Enabled is set in the constructor and fires on a thread-pool
        /// thread.
        /// </summary>
        private Timer _speedTimer = new Timer(500);
        private Timer _saveQueueTimer = new Timer(5000);
        /// <summary>
        /// Set by the queue's CollectionChanged handler and cleared by the save timer. It is raised
        /// only by adding or removing items, not by state changes inside an item.
        /// </summary>
        bool _queueChangedFromLastSave = false;
        private TransferManager()
        {
            _speedTimer.Elapsed += OnSpeedTimerEvent;
            _speedTimer.Enabled = true;
            _saveQueueTimer.Elapsed += OnSaveQueueTimerEvent;
            _saveQueueTimer.Enabled = true;
            // These go through the property setters, so the new values also raise PropertyChanged.
            ServerToLocalAction = TargetExist.Setting;
            LocalToServerAction = TargetExist.Setting;
            ServerToServerAction = TargetExist.Setting;
            LocalToLocalAction = TargetExist.Ask;
            // Must run last, because _queue_item_list is null until it does.
            LoadQueue();
        }

        /// <summary>
        /// With no argument, writes to the default queue.json. A given path goes through
        /// VerifyLocalPath, which may rewrite it. Failures are logged and not thrown.
        /// </summary>
        public void SaveQueue(string queueFile = null)
        {
            try
            {
                if (queueFile == null)
                {
                    queueFile = Rush.FileHelper.GetSettingFolder() + "queue.json";
                }
                else
                {
                    Rush.VerifyLocalPath(ref queueFile);
                }
                string json = "";
                // Only serialization runs under the lock, so writing to disk does not block
                // transfers that update the queue.
                lock (_lock)
                {
                    json = JsonConvert.SerializeObject(_queue_item_list, Formatting.Indented);
                }
                using (StreamWriter file = new StreamWriter(queueFile))
                {
                    file.Write(json);
                    file.Close();
                }
            }
            catch (Exception e)
            {
                Rush.Log(LogFrom.System, LogLevel.Error, e.Message);
            }
        }

        /// <summary>
        /// Same write pattern as SaveQueue, but the path is always required. The server index
        /// mapping in TransferItemCollection applies to this list too.
        /// </summary>
        public void ExportFailedQueue(string queueFile)
        {
            try
            {
                Rush.VerifyLocalPath(ref queueFile);
                string json = "";
                lock (_lock)
                {
                    json = JsonConvert.SerializeObject(_failed_item_list, Formatting.Indented);
                }
                using (StreamWriter file = new StreamWriter(queueFile))
                {
                    file.Write(json);
                    file.Close();
                }
            }
            catch (Exception e)
            {
                Rush.Log(LogFrom.System, LogLevel.Error, e.Message);
            }
        }

        public void ExportSuccessfulQueue(string queueFile)
        {
            try
            {
                Rush.VerifyLocalPath(ref queueFile);
                string json = "";
                lock (_lock)
                {
                    json = JsonConvert.SerializeObject(_successful_item_list, Formatting.Indented);
                }
                using (StreamWriter file = new StreamWriter(queueFile))
                {
                    file.Write(json);
                    file.Close();
                }
            }
            catch (Exception e)
            {
                Rush.Log(LogFrom.System, LogLevel.Error, e.Message);
            }
        }

        public void ExportSkippedQueue(string queueFile)
        {
            try
            {
                Rush.VerifyLocalPath(ref queueFile);
                string json = "";
                lock (_lock)
                {
                    json = JsonConvert.SerializeObject(_skipped_item_list, Formatting.Indented);
                }
                using (StreamWriter file = new StreamWriter(queueFile))
                {
                    file.Write(json);
                    file.Close();
                }
            }
            catch (Exception e)
            {
                Rush.Log(LogFrom.System, LogLevel.Error, e.Message);
            }
        }

        /// <summary>
        /// Replaces the queue with the contents of a JSON file. Only errors for an explicitly given
        /// file are logged, so a missing default queue.json on first run stays silent.
        /// </summary>
        public void LoadQueue(string queueFile = null)
        {
            string fileName = queueFile;
            if (fileName == null)
            {
                fileName = Rush.FileHelper.GetSettingFolder() + "queue.json";
            }
            else
            {
                Rush.VerifyLocalPath(ref fileName);
            }
            try
            {
                using (StreamReader file = new StreamReader(fileName))
                {
                    string json = file.ReadToEnd();
                    // The serializer's OnDeserialized callback resolves server indexes here. On a
                    // bad index it clears Items rather than throwing.
                    _queue_item_list = JsonConvert.DeserializeObject<TransferItemCollection>(json);
                }
                // JSON of "null" deserializes to null, so an empty queue is substituted.
                if (_queue_item_list == null)
                {
                    _queue_item_list = new TransferItemCollection();
                }
            }
            catch (Exception e)
            {
                if (queueFile != null)
                {
                    Rush.Log(LogFrom.System, LogLevel.Error, e.Message);
                }
                // If the read fails, a queue that is already loaded stays in place. Only a null
                // one is replaced with an empty collection.
                if (_queue_item_list == null)
                {
                    _queue_item_list = new TransferItemCollection();
                }
            }
            // Feeds the save timer and HasQueueItem. It is attached to whichever collection ends
            // up in _queue_item_list.
            _queue_item_list.Items.CollectionChanged += _queue_item_list_CollectionChanged;
            // A queue imported from another file is written straight to the default queue.json, so
            // it survives a restart. This is a plain string comparison against the path after
            // VerifyLocalPath.
            if (fileName != Rush.FileHelper.GetSettingFolder() + "queue.json")
            {
                SaveQueue();
            }
        }

        void OnSpeedTimerEvent(Object source, ElapsedEventArgs e)
        {
        }

        /// <summary>
        /// Speeds are measured over the time since the previous RefreshSpeed call, and each call
        /// resets that baseline. Each value is the mean of the old figure and the new sample.
        /// </summary>
        public void RefreshSpeed()
        {
            TimeSpan timeDif = DateTime.Now - _lastTime;
            // long minus long is divided by a double, so the result is floating point. Example:
            // 1,500,000 − 1,000,000 bytes over 0.5 s gives a 1,000,000 B/s sample, and averaging
            // with a previous 600,000 gives 800,000.
            double speed = (Server_Local_Size - Last_Server_Local_Size) / timeDif.TotalSeconds;
            Server_Local_Speed = (Server_Local_Speed + speed) / 2;
            // Without this, halving would only approach zero once transfer stops. Example: 2000 →
            // 1000 (kept, not below 1000) → 500 (zeroed). It also resets NaN, which comes from 0/0
            // when no time has passed.
            if ((speed == 0 && Server_Local_Speed < 1000) || double.IsNaN(Server_Local_Speed))
            {
                Server_Local_Speed = 0;
            }
            Last_Server_Local_Size = Server_Local_Size;
            speed = (Local_Server_Size - Last_Local_Server_Size) / timeDif.TotalSeconds;
            Local_Server_Speed = (Local_Server_Speed + speed) / 2;
            if ((speed == 0 && Local_Server_Speed < 1000) || double.IsNaN(Local_Server_Speed))
            {
                Local_Server_Speed = 0;
            }
            Last_Local_Server_Size = Local_Server_Size;
            speed = (Server_Server_Size - Last_Server_Server_Size) / timeDif.TotalSeconds;
            Server_Server_Speed = (Server_Server_Speed + speed) / 2;
            if ((speed == 0 && Server_Server_Speed < 1000) || double.IsNaN(Server_Server_Speed))
            {
                Server_Server_Speed = 0;
            }
            Last_Server_Server_Size = Server_Server_Size;

            // Per-item speeds are updated only for Running or TryAgain items. When there are none,
            // all three direction totals are forced to zero.
            bool allStop = true;
            lock (_lock)
            {
                foreach (TransferItem item in _queue_item_list.Items)
                {
                    if (item.TransferState == TransferState.Running || item.TransferState == TransferState.TryAgain)
                    {
                        allStop = false;
                        // Uses the same averaging and cutoff as the direction totals, but with
                        // each item's own Transfered and LastTransfered counters.
                        speed = (item.Transfered - item.LastTransfered) / timeDif.TotalSeconds;
                        item.Speed = (item.Speed + speed) / 2;
                        if ((speed == 0 && item.Speed < 1000) || double.IsNaN(item.Speed))
                        {
                            item.Speed = 0;
                        }
                        item.LastTransfered = item.Transfered;
                    }
                }
            }

            if (allStop)
            {
                Server_Local_Speed = 0;
                Local_Server_Speed = 0;
                Server_Server_Speed = 0;
            }
            _lastTime = DateTime.Now;
        }

        /// <summary>
        /// The flag is cleared before saving, so a change made during the save sets it again and is
        /// saved on the next tick.
        /// </summary>
        void OnSaveQueueTimerEvent(Object source, ElapsedEventArgs e)
        {
            if (_queueChangedFromLastSave)
            {
                _queueChangedFromLastSave = false;
                SaveQueue();
            }
        }

        void _queue_item_list_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _queueChangedFromLastSave = true;
            // HasQueueItem is computed, so listeners are told directly whenever the queue's size
            // may have changed.
            OnPropertyChanged("HasQueueItem");
        }

        public ObservableCollection<TransferItem> GetQueueItems()
        {
            return _queue_item_list.Items;
        }

        public ObservableCollection<TransferItem> GetSuccessfulItems()
        {
            return _successful_item_list.Items;
        }

        public ObservableCollection<TransferItem> GetFailedItems()
        {
            return _failed_item_list.Items;
        }

        public ObservableCollection<TransferItem> GetSkippedItems()
        {
            return _skipped_item_list.Items;
        }

        /// <summary>
        /// The setter also announces IsActive, because that value is derived from the count.
        /// </summary>
        public int ActiveCount
        {
            get
            {
                return _activeCount;
            }
            set
            {
                SetProperty(ref _activeCount, value);
                OnPropertyChanged("IsActive");
            }
        }

        public bool IsActive
        {
            get
            {
                return _activeCount > 0;
            }
        }

        public bool HasQueueItem
        {
            get
            {
                return _queue_item_list.Items.Count > 0;
            }
        }

        public void ResetActiveCount()
        {
            ActiveCount = GetActiveTransfer();
        }

        public int GetActiveTransfer()
        {
            return _TransferWokerList.GetActiveWorker();
        }

        /// <summary>
        /// Returns the first Waiting item in queue order, or null when there is none.
        /// </summary>
        public TransferItem GetWaitingItem()
        {
            foreach (TransferItem item in _queue_item_list.Items)
            {
                if (item.TransferState == TransferState.Waiting)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Routes the item by its current state. Succeed, Failed and Skipped go straight to their
        /// result lists. Every other state joins the queue, and only Waiting starts processing.
        /// </summary>
        public void AddItem(TransferItem item)
        {
            if (item.TransferState == TransferState.Failed)
            {
                _failed_item_list.Items.Add(item);
            }
            else if (item.TransferState == TransferState.Skipped)
            {
                _skipped_item_list.Items.Add(item);
            }
            else if (item.TransferState == TransferState.Succeed)
            {
                _successful_item_list.Items.Add(item);
            }
            else
            {
                lock (_lock)
                {
                    _queue_item_list.Items.Add(item);
                }
                if (item.TransferState == TransferState.Waiting)
                {
                    ProcessQueue();
                }
            }
        }

        /// <summary>
        /// Every item joins the queue whatever its state, unlike AddItem. The collection is
        /// enumerated twice (AddRange, then the scan for a Waiting item), so it should be a
        /// materialized list. One ProcessQueue call is enough, since it fills all free slots.
        /// </summary>
        public void AddItemRange(IEnumerable<TransferItem> collection)
        {
            lock (_lock)
            {
                _queue_item_list.Items.AddRange(collection);
            }
            foreach (TransferItem item in collection)
            {
                if (item.TransferState == TransferState.Waiting)
                {
                    ProcessQueue();
                    break;
                }
            }
        }

        /// <summary>
        /// The state is reset before AddItem so that AddItem routes the item by its new state, not
        /// its old one.
        /// </summary>
        public void ResetFailedItem(TransferItem item)
        {
            item.ResetTaskState();
            _failed_item_list.Items.Remove(item);
            AddItem(item);
        }

        /// <summary>
        /// The items are re-added through AddItemRange, so all of them go into the queue regardless
        /// of the state ResetTaskState leaves.
        /// </summary>
        public void ResetFailedItemRange(IEnumerable<TransferItem> collection)
        {
            foreach (TransferItem item in collection)
            {
                item.ResetTaskState();
            }
            _failed_item_list.Items.RemoveRange(collection);
            AddItemRange(collection);
        }

        /// <summary>
        /// This holds _lock across the whole loop. AddItem and ProcessQueue take the same lock
        /// again, which the reentrant monitor allows.
        /// </summary>
        public void ResetAllFaildItem()
        {
            lock (_lock)
            {
                foreach (var item in _failed_item_list.Items)
                {
                    item.ResetTaskState();
                    AddItem(item);
                }
                _failed_item_list.Items.Clear();
            }
        }

        public void RemoveFailedItem(TransferItem item)
        {
            _failed_item_list.Items.Remove(item);
        }

        public void RemoveFailedItemRange(IEnumerable<TransferItem> collection)
        {
            _failed_item_list.Items.RemoveRange(collection);
        }

        public void RemoveAllFailedItem()
        {
            _failed_item_list.Items.Clear();
        }

        public void ResetSkippedItem(TransferItem item)
        {
            item.ResetTaskState();
            _skipped_item_list.Items.Remove(item);
            AddItem(item);
        }

        public void ResetSkippedItemRange(IEnumerable<TransferItem> collection)
        {
            foreach (TransferItem item in collection)
            {
                item.ResetTaskState();
            }
            _skipped_item_list.Items.RemoveRange(collection);
            AddItemRange(collection);
        }

        public void ResetAllSkippedItem()
        {
            lock (_lock)
            {
                foreach (var item in _skipped_item_list.Items)
                {
                    item.ResetTaskState();
                    AddItem(item);
                }
                _skipped_item_list.Items.Clear();
            }
        }

        public void RemoveSkippedItem(TransferItem item)
        {
            _skipped_item_list.Items.Remove(item);
        }

        public void RemoveSkippedItemRange(IEnumerable<TransferItem> collection)
        {
            _skipped_item_list.Items.RemoveRange(collection);
        }

        public void RemoveAllSkippedItem()
        {
            _skipped_item_list.Items.Clear();
        }

        public void ResetSuccessfulItem(TransferItem item)
        {
            item.ResetTaskState();
            _successful_item_list.Items.Remove(item);
            AddItem(item);
        }

        public void ResetSuccessfulItemRange(IEnumerable<TransferItem> collection)
        {
            foreach (TransferItem item in collection)
            {
                item.ResetTaskState();
            }
            _successful_item_list.Items.RemoveRange(collection);
            AddItemRange(collection);
        }

        public void ResetAllSuccessfulItem()
        {
            lock (_lock)
            {
                foreach (var item in _successful_item_list.Items)
                {
                    item.ResetTaskState();
                    AddItem(item);
                }
                _successful_item_list.Items.Clear();
            }
        }

        public void RemoveSuccessfulItem(TransferItem item)
        {
            _successful_item_list.Items.Remove(item);
        }

        public void RemoveSuccessfulItemRange(IEnumerable<TransferItem> collection)
        {
            _successful_item_list.Items.RemoveRange(collection);
        }

        public void RemoveAllSuccessfulItem()
        {
            _successful_item_list.Items.Clear();
        }

        /// <summary>
        /// The item is removed from the queue and added to the result list under one lock. Other
        /// locked readers never see it in both lists or in neither.
        /// </summary>
        void MoveToSuccessfulView(TransferItem item)
        {
            item.Clear();
            lock (_lock)
            {
                _queue_item_list.Items.Remove(item);
                _successful_item_list.Items.Add(item);
            }
        }

        void MoveToFailedView(TransferItem item)
        {
            item.Clear();
            lock (_lock)
            {
                _queue_item_list.Items.Remove(item);
                _failed_item_list.Items.Add(item);
            }
        }

        void MoveToSkippedView(TransferItem item)
        {
            item.Clear();
            lock (_lock)
            {
                _queue_item_list.Items.Remove(item);
                _skipped_item_list.Items.Add(item);
            }
        }

        /// <summary>
        /// Created when the type is first used. The private constructor means all access goes
        /// through Instance().
        /// </summary>
        private static TransferManager _instance = new TransferManager();

        public static TransferManager Instance()
        {
            return _instance;
        }

        /// <summary>
        /// Does nothing while any worker is active. Otherwise every queued item, including stopped
        /// or cancelled ones, is set back to Waiting before processing starts.
        /// </summary>
        public void StartProcess()
        {
            if (GetActiveTransfer() > 0) return;
            foreach (TransferItem item in _queue_item_list.Items)
            {
                item.TransferState = TransferState.Waiting;
            }
            // The main-window queue view is refreshed only on platforms other than Android and
            // iOS.
            if (Rush.DeviceOS != DeviceOS.Android && Rush.DeviceOS != DeviceOS.iOS)
            {
                Rush.MainWindowHelperImplementation.ResetQueueState();
            }
            ProcessQueue();
        }

        /// <summary>
        /// Running and retrying items are cancelled, and every item is parked in the Queue state so
        /// ProcessQueue will not pick it up. With exitApp, the UI refresh is skipped and the cached
        /// workers are closed.
        /// </summary>
        public void StopProcess(bool exitApp = false)
        {
            lock (_lock)
            {
                foreach (TransferItem item in _queue_item_list.Items)
                {
                    if (item.TransferState == TransferState.Running || item.TransferState == TransferState.TryAgain)
                    {
                        item.Cancel();
                    }
                    item.TransferState = TransferState.Queue;
                }
            }
            if (Rush.DeviceOS != DeviceOS.Android && Rush.DeviceOS != DeviceOS.iOS && !exitApp)
            {
                Rush.MainWindowHelperImplementation.ResetQueueState();
            }

            if (exitApp)
            {
                List<TransferWorker> workers = _TransferWokerList.GetCachedWorkerList();
                foreach (var item in workers)
                {
                    item.Close();
                }
            }
        }

        /// <summary>
        /// Items are cancelled before removal, whatever their state.
        /// </summary>
        public void StopAndRemoveItemRange(IEnumerable<TransferItem> collection)
        {
            foreach (TransferItem item in collection)
            {
                item.Cancel();
            }
            lock (_lock)
            {
                _queue_item_list.Items.RemoveRange(collection);
            }
        }

        public void StopAndRemoveItem(TransferItem item)
        {
            item.Cancel();
            lock (_lock)
            {
                _queue_item_list.Items.Remove(item);
            }
        }

        /// <summary>
        /// Only an index at or past the end is rejected, and that case is logged with the method
        /// name and index instead of throwing.
        /// </summary>
        public void StopAndRemoveItem(int index)
        {
            if (_queue_item_list.Items.Count > index)
            {
                _queue_item_list.Items[index].Cancel();
                lock (_lock)
                {
                    _queue_item_list.Items.RemoveAt(index);
                }
            }
            else
            {
                Rush.Log(LogFrom.System, LogLevel.Error, $"{Options.Lang[L.INVALID_ARGUMENT]}: {MethodBase.GetCurrentMethod().DeclaringType}.{MethodBase.GetCurrentMethod().Name}({index})");
            }
        }

        /// <summary>
        /// Only Running and TryAgain items need cancelling. The queue is then cleared in a second
        /// locked block.
        /// </summary>
        public void StopAndRemoveAll()
        {
            lock (_lock)
            {
                foreach (TransferItem item in _queue_item_list.Items)
                {
                    if (item.TransferState == TransferState.Running || item.TransferState == TransferState.TryAgain)
                    {
                        item.Cancel();
                    }
                }
            }
            lock (_lock)
            {
                _queue_item_list.Items.Clear();
            }
        }

        /// <summary>
        /// Starts transfers until the worker limit is reached or no Waiting item is left.
        /// </summary>
        void ProcessQueue()
        {
            // a transfer ends on a thread of its own: an item and a worker go to one transfer only
            lock (_lock)
            {
                while (GetActiveTransfer() < Options.Setting.TransferMaxNum)
                {
                    TransferItem transferItem = GetWaitingItem();
                    if (transferItem == null)
                    {
                        return;
                    }
                    // DoTransferWork marks the item Running before its first await. GetWaitingItem
                    // therefore moves on to the next item, and each pass starts a different
                    // transfer.
                    DoTransferWork(transferItem);
                }
            }
        }

        //从本机传输文件夹
        public void TransferLocalDir(string localDir, FileViewModel targetFileViewModel)
        {
            // The target is the folder's CurrentDir joined to the last part of the source path by
            // plain concatenation, with no separator added.
            string targetFileName = targetFileViewModel.CurrentDir + Rush.GetPathLastPart(localDir);
            TransferItem item = new TransferItem
            {
                SourceServer = Server.Local,
                TargetServer = targetFileViewModel.Server,
                SourceName = localDir,
                TargetName = targetFileName,
                TransferType = TransferType.TransferDir,
                TransferState = TransferState.Waiting,
            };
            Instance().AddItem(item);
        }

        public void TransferLocalFile(string localFile, FileViewModel targetFileViewModel)
        {
            string targetFileName = targetFileViewModel.CurrentDir + Rush.GetPathLastPart(localFile);
            // The size comes from the directory cache and falls back to 0 when the file is not
            // cached.
            RushFileInfo fileInfo = DirectoryCache.Instance().GetFileInfo(localFile, Server.Local);
            TransferItem item = new TransferItem
            {
                SourceServer = Server.Local,
                TargetServer = targetFileViewModel.Server,
                SourceName = localFile,
                TargetName = targetFileName,
                TransferType = TransferType.TransferFile,
                TransferState = TransferState.Waiting,
                Size = fileInfo == null ? 0 : fileInfo.Size,
            };
            Instance().AddItem(item);
        }

        /// <summary>
        /// Runs one transfer on a new worker outside the pool and returns its final state. The item
        /// is not moved to any result list, and the queue is not advanced.
        /// </summary>
        public async Task<TransferState> LoadFile(TransferItem transferItem)
        {
            transferItem.TransferState = TransferState.TryAgain;
            TransferWorker worker = new TransferWorker(transferItem);
            TransferState finalState = await worker.Transfer(transferItem);
            return finalState;
        }

        /// <summary>
        /// async void, so the caller (ProcessQueue) does not wait. Everything after the first await
        /// runs when the transfer's tasks complete.
        /// </summary>
        private async void DoTransferWork(TransferItem transferItem)
        {
            transferItem.TransferState = TransferState.Running;
            TransferWorker worker = await _TransferWokerList.GetWorker(transferItem);
            ResetActiveCount();
            TransferState finalState = await worker.Transfer(transferItem);
            // The worker goes back to the pool before the counts are refreshed and before the next
            // ProcessQueue call. This frees its slot for the next waiting item.
            lock (_lock)
            {
                _TransferWokerList.PushWorker(worker);
            }
            ResetActiveCount();
            // A cancelled file transfer stays in the queue, while a cancelled folder transfer is
            // moved to the skipped list.
            if (finalState == TransferState.Succeed)
            {
                MoveToSuccessfulView(transferItem);
            }
            if (finalState == TransferState.Skipped)
            {
                MoveToSkippedView(transferItem);
            }
            if (finalState == TransferState.Failed)
            {
                MoveToFailedView(transferItem);
            }
            if (finalState == TransferState.Cancelled && transferItem.TransferType == TransferType.TransferDir)
            {
                MoveToSkippedView(transferItem);
            }
            // The final state is set after the MoveTo*View calls, so the item in its result list
            // ends up showing that state.
            transferItem.TransferState = finalState;
            // An empty queue refreshes the target file list and runs the chosen after-queue
            // action. Otherwise ProcessQueue is called to fill the slot this transfer just freed.
            if (_queue_item_list.Items.Count == 0)
            {
                Rush.GuiHelper.RefreshFileList(transferItem.TargetServer);
                if (AfterQueueAction == AfterQueueAction.Close)
                {
                    Rush.Quit();
                }
                if (AfterQueueAction == AfterQueueAction.Suspend)
                {
                    Rush.Uninitialize();
                    Rush.FileHelper.Suspend();
                }
                if (AfterQueueAction == AfterQueueAction.Shutdown)
                {
                    Rush.Uninitialize();
                    Rush.FileHelper.Shutdown();
                }
            }
            else
            {
                ProcessQueue();
            }
        }
    }
}
