/*
 * Represents one queued transfer: source and target servers and paths, size, progress, speed,
 * state and error, each change raising events so bound views and the derived display strings
 * refresh. Cancellation runs through CancelWaitHandle, which ResetTranfer creates, Cancel signals,
 * Delay waits on and Clear drops. GetTransferType finds the direction by comparing the servers
 * with Server.Local by reference, and SkipTransfer and GetTargetExist build on it with the
 * servers' filters and file-exists rules. The Server objects are not written to JSON, while their
 * index numbers are.
 */
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FTPRushCore.Models
{
    public class TransferItem : BaseModel
    {
        /// <summary>
        /// Fraction done; DisplaySpeedSizePercent shows (int)(percent * 100), so 0.456 shows as
        /// 45%.
        /// </summary>
        private float percent;
        private double speed = 0;
        private String _sourcefilename = string.Empty;
        private String _targetfilename = String.Empty;
        private String _displaytext = string.Empty;
        private long _size = 0;
        private long _transfered = 0;
        private string error;
        private bool _isSelected = false;
        private TransferState taskstate;

        public TransferType TransferType { get; set; }

        [JsonIgnore]
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                SetProperty(ref _isSelected, value);
            }
        }

        [JsonIgnore]
        public TransferState TransferState
        {
            get
            {
                return taskstate;
            }
            set
            {
                SetProperty(ref taskstate, value);
                // ItSelf returns this object, so raising it makes bindings that take the whole
                // item evaluate it again when the state changes.
                OnPropertyChanged("ItSelf");
            }
        }

        [JsonIgnore]
        public TransferItem ItSelf
        {
            get
            {
                return this;
            }
        }

        public string DisplayText
        {
            get
            {
                // An explicit text wins; otherwise it is source-->target from the two servers'
                // DisplayText, or empty when either server is null.
                if (!String.IsNullOrEmpty(_displaytext))
                {
                    return _displaytext;
                }

                if (SourceServer == null || TargetServer == null)
                {
                    return string.Empty;
                }

                return SourceServer.DisplayText + "-->" + TargetServer.DisplayText;
            }
            set
            {
                SetProperty(ref _displaytext, value);
            }
        }

        [JsonIgnore]
        public string DisplaySize
        {
            get
            {
                // Before any bytes move only the size shows; afterwards it is transferred/total,
                // both through FormatBytes.
                if (Transfered == 0)
                {
                    return DoubleExtensions.FormatBytes(Size);
                }
                else
                {
                    return DoubleExtensions.FormatBytes(Transfered) + "/" + DoubleExtensions.FormatBytes(Size);
                }
            }
        }

        [JsonIgnore]
        public string DisplaySpeed
        {
            get
            {
                // Empty only when idle with zero speed; a running or retrying item shows a speed
                // even at 0.
                if (Speed == 0 && TransferState != TransferState.Running && TransferState != TransferState.TryAgain)
                {
                    return string.Empty;
                }
                return String.Format("{0}/s", DoubleExtensions.FormatSpeed(Speed));
            }
        }

        [JsonIgnore]
        public string DisplaySpeedSizePercent
        {
            get
            {
                // Outside Running and TryAgain only the size shows; while active the line is
                // percent, size and speed separated by two spaces.
                if (TransferState != TransferState.Running && TransferState != TransferState.TryAgain)
                {
                    return DisplaySize;
                }
                return String.Format("{0}%", (int)(percent * 100)) + "  " + DisplaySize + "  " + DisplaySpeed;
            }
        }

        [JsonIgnore]
        public Server SourceServer { get; set; }
        /// <summary>
        /// Only this index is written to JSON; SourceServer itself is ignored by the serializer,
        /// and TargetServer likewise.
        /// </summary>
        public int SourceServerIndex { get; set; }

        [JsonIgnore]
        public Server TargetServer { get; set; }
        public int TargetServerIndex { get; set; }
        [JsonIgnore]
        public DateTime SourceModifyTime { get; set; } = DateTime.MinValue;
        /// <summary>
        /// 重试次数
        /// </summary>
        [JsonIgnore]
        public int RetryNumber { get; set; }

        /// <summary>
        /// 是否是传输某个文件夹下的文件
        /// </summary>
        public bool TraverseDirQueueFile {get;set;}

        /// <summary>
        /// 用来存储传输时的一些附加数据
        /// </summary>
        [JsonIgnore]
        public object ExtraData { get; set; }
        public event EventHandler<QueueDirEvent> OnTraverseDirEvent;

        /// <summary>
        /// Passes the event to subscribers with this item as sender; does nothing when none are
        /// attached.
        /// </summary>
        public void TraverseDirEvent(QueueDirEvent queueDirEvent)
        {
            OnTraverseDirEvent?.Invoke(this, queueDirEvent);
        }

        public TransferItem()
        {
            // Fresh Server objects, not Server.Local, so GetTransferType reports ServerToServer
            // until the real servers are assigned.
            SourceServer = new Server();
            TargetServer = new Server();
            SourceName = string.Empty;
            TargetName = string.Empty;
            _displaytext = string.Empty;
            TransferState = TransferState.Waiting;
            TransferType = TransferType.TransferFile;
            Transfered = 0;
            RealTransfered = 0;
            Size = 0;
            // With no handle, Cancel does nothing and Delay throws, so ResetTranfer has to run
            // before Delay.
            CancelWaitHandle = null;
            _isSelected = false;
        }

        public String SourceName
        {
            get
            {
                return _sourcefilename;
            }

            set
            {
                SetProperty(ref _sourcefilename, value);
            }
        }

        public String TargetName
        {
            get
            {
                return _targetfilename;
            }

            set
            {
                SetProperty(ref _targetfilename, value);
            }
        }

        public long Size
        {
            get
            {
                return _size;
            }
            set
            {
                SetProperty(ref _size, value);
                // DisplaySize depends on Size and Transfered, so both setters raise it.
                OnPropertyChanged("DisplaySize");
            }
        }

        [JsonIgnore]
        public long Transfered
        {
            get
            {
                return _transfered;
            }
            set
            {
                SetProperty(ref _transfered, value);
                OnPropertyChanged("DisplaySize");
            }
        }

        [JsonIgnore]
        public long RealTransfered { get; set; }

        [JsonIgnore]
        public long LastTransfered { get; set; }

        [JsonIgnore]
        public double Speed
        {
            get
            {
                return speed;
            }
            set
            {
                // Only this setter refreshes DisplaySpeedSizePercent, so Percent and Transfered
                // changes reach that line when Speed next changes.
                SetProperty(ref speed, value);
                OnPropertyChanged("DisplaySpeed");
                OnPropertyChanged("DisplaySpeedSizePercent");
            }
        }

        public String Name
        {
            get
            {
                // The last part of SourceName through Rush.GetPathLastPart; it has no setter and
                // no stored value behind it.
                return Rush.GetPathLastPart(SourceName);
            }
        }

        [JsonIgnore]
        public EventWaitHandle CancelWaitHandle { get; set; }

        [JsonIgnore]
        public float? Percent
        {
            get
            {
                // A stored 0 reads as null, so a bound view sees no value before progress starts.
                if (percent == 0)
                {
                    return null;
                }

                return percent;
            }

            set
            {
                // Null, NaN and infinite values are stored as 0, which the getter then reports as
                // null.
                if (!value.HasValue || Double.IsNaN((Double)value) || Double.IsInfinity((Double)value))
                {
                    value = 0;
                }

                SetProperty(ref percent, (float)value);
            }
        }

        [JsonIgnore]
        public string Error
        {
            get
            {
                return error;
            }

            set
            {
                SetProperty(ref error, value);
            }
        }

        public void LogError(String format, params object[] args)
        {
            // String.Format throws FormatException on stray braces in format; the single-string
            // overload below takes the text as it is.
            String error = String.Format(format, args);
            // Speed is zeroed so a failed item stops showing a rate, and the message is logged
            // with DisplayText as its label.
            Error = error;
            Speed = 0;
            Rush.Log(LogFrom.Transfer, DisplayText, LogLevel.Error, error);
        }

        public void LogError(String error)
        {
            Error = error;
            Speed = 0;
            Rush.Log(LogFrom.Transfer, DisplayText, LogLevel.Error, error);
        }

        public void LogStatus(String format, params object[] args)
        {
            String error = String.Format(format, args);
            // Status text also goes into Error, replacing earlier error text, and is logged at
            // Status level.
            Error = error;
            Speed = 0;
            Rush.Log(LogFrom.Transfer, DisplayText, LogLevel.Status, error);
        }

        /// <summary>
        /// 是否要跳过该文件的传输
        /// </summary>
        /// <returns></returns>
        public bool SkipTransfer()
        {
            // Directory transfer types are matched against folder-scoped filters.
            bool isDir = false;
            if(TransferType == TransferType.TransferDir || TransferType == TransferType.TransferEmptyDir)
            {
                isDir = true;
            }

            TransferDirection direction = GetTransferType();
            // Only the remote side's filters apply: the target's on upload and the source's on
            // download. ServerToServer and LocalToLocal check both, and LocalToLocal never skips
            // since Server.SkipTransfer has no branch for it.
            if (direction == TransferDirection.LocalToServer)
            {
                return TargetServer.SkipTransfer(Rush.GetPathLastPart(TargetName), isDir, GetTransferType());
            }
            else if (direction == TransferDirection.ServerToLocal)
            {
                return SourceServer.SkipTransfer(Rush.GetPathLastPart(SourceName), isDir, GetTransferType());
            }
            else
            {
                return SourceServer.SkipTransfer(Rush.GetPathLastPart(SourceName), isDir, GetTransferType())
                    || TargetServer.SkipTransfer(Rush.GetPathLastPart(TargetName), isDir, GetTransferType());
            }
        }

        public void Cancel()
        {
            // Set wakes one waiter in Delay; on the AutoResetEvent from ResetTranfer the signal
            // stays set until a wait takes it, so a Cancel made just before Delay still cancels.
            if (this.CancelWaitHandle != null)
            {
                CancelWaitHandle.Set();
            }
        }

        /// <summary>
        /// 延时
        /// </summary>
        /// <param name="seconds">需要延时的秒数</param>
        /// <returns></returns>
        public async Task<bool> Delay(double seconds)
        {
            // Logged through LogError, which also zeroes Speed and puts this message into Error.
            LogError("{0}: {1}", Options.Lang[L.DELAY_FAILED_ATTEMPTS], seconds);
            bool cancelled = await Task.Run(() =>
            {
                // Waits on a pool thread so the caller is not blocked; true means the handle was
                // signalled, so cancelled, and false that the delay ran out. Example: 2.5 seconds
                // waits 2500 ms, and the int cast drops fractions of a millisecond.
                return CancelWaitHandle.WaitOne((int)(1000 * seconds));
            });

            if (cancelled)
            {
                LogError("{0}: {1} {2}", Options.Lang[L.TRANSFER_CANCELED], TransferType.ToString(), Name);
                Percent = 0;
                Speed = 0;
                return false;
            }
            return true;
        }

        public void ResetTranfer()
        {
            // A new unsignalled handle replaces the old one, so a Cancel made before this call is
            // dropped; Transfered and TransferState are kept.
            CancelWaitHandle = new AutoResetEvent(false);
            Percent = 0;
            RetryNumber = 0;
            Error = string.Empty;
        }

        public void ResetTaskState()
        {
            // Puts the item back in the queue with progress cleared, keeping the cancel handle and
            // ExtraData.
            TransferState = TransferState.Queue;
            Percent = 0;
            RetryNumber = 0;
            Transfered = 0;
            Error = string.Empty;
        }

        public void Clear()
        {
            // After this, Cancel does nothing and Delay throws until ResetTranfer runs again.
            CancelWaitHandle = null;
            ExtraData = null;
            Speed = 0;
        }

        /// <summary>
        /// 获取传输的方式
        /// </summary>
        /// <returns></returns>
        public TransferDirection GetTransferType()
        {
            // Compares by reference with Server.Local: both local gives LocalToLocal, only the
            // target local ServerToLocal, only the source local LocalToServer, neither
            // ServerToServer.
            if (ReferenceEquals(TargetServer, Server.Local) && ReferenceEquals(SourceServer, Server.Local))
            {
                return TransferDirection.LocalToLocal;
            }
            else if (ReferenceEquals(TargetServer, Server.Local) && !ReferenceEquals(SourceServer, Server.Local))
            {
                return TransferDirection.ServerToLocal;
            }
            else if (!ReferenceEquals(TargetServer, Server.Local) && ReferenceEquals(SourceServer, Server.Local))
            {
                return TransferDirection.LocalToServer;
            }

            return TransferDirection.ServerToServer;
        }


        public TargetExist GetTargetExist(TransferFileInfo source, TransferFileInfo target)
        {
            TransferDirection transferType = GetTransferType();
            TargetExist targetExist = TransferManager.Instance().GetTargetExist(transferType);
            // Only the Setting answer from TransferManager sends the choice to the per-size rules;
            // any other answer is returned as it is.
            if (targetExist == TargetExist.Setting)
            {
                TargetExistRule targetExistRule;
                Server server = this.TargetServer;
                // The rules come from the remote side: the source server on download, the target
                // server in every other direction.
                if (GetTransferType() == TransferDirection.ServerToLocal)
                {
                    server = SourceServer;
                }

                // The server's own rule set applies only when OverwriteGlobalFileExistRules is on;
                // otherwise the global set at the same direction index is used.
                if (server.OverwriteGlobalFileExistRules)
                {
                    targetExistRule = server.TargetExistRules[(int)transferType];
                }
                else
                {
                    targetExistRule = Options.Setting.TargetExistRules[(int)transferType];
                }

                // Sizes are judged from the target's side: source 100 bytes and target 40 gives
                // TargetIsSmaller, 40 and 40 TargetIsSame, 40 and 100 TargetIsLarger.
                if (source.Size > target.Size)
                {
                    targetExist = targetExistRule.TargetIsSmaller;
                }
                else if (source.Size == target.Size)
                {
                    targetExist = targetExistRule.TargetIsSame;
                }
                else
                {
                    targetExist = targetExistRule.TargetIsLarger;
                }
            }

            return targetExist;
        }
    }
}
