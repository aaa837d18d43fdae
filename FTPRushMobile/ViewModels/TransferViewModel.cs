/*
 * A single, lazily built view model that exposes the four collections the transfer manager
 * returns, plus counts derived from them. Every change to a collection raises the matching count's
 * PropertyChanged on the main thread, so bound count labels update.
 */
using System.Collections.ObjectModel;
using FTPRushCore.Models;
using FTPRushCore.Transfer;
using Xamarin.Forms;

namespace FTPRushMobile.ViewModels
{
    /// <summary>
    /// The transfer manager's queue, successful, failed and skipped items, with their counts
    /// </summary>
    public class TransferViewModel : BaseModel
    {
        /// <summary>
        /// Built by the first Instance call; because the constructor is private, every page shares
        /// one object and the handlers are subscribed once.
        /// </summary>
        private static TransferViewModel _instance;

        public ObservableCollection<TransferItem> QueueItems { get; } = TransferManager.Instance().GetQueueItems();
        public ObservableCollection<TransferItem> SuccessItems { get; } = TransferManager.Instance().GetSuccessfulItems();
        public ObservableCollection<TransferItem> FailedItems { get; } = TransferManager.Instance().GetFailedItems();
        public ObservableCollection<TransferItem> SkippedItems { get; } = TransferManager.Instance().GetSkippedItems();

        /// <summary>
        /// The counts are computed on each read; the handlers below only tell bindings to read them
        /// again.
        /// </summary>
        public int QueueCount => QueueItems.Count;
        public int SuccessCount => SuccessItems.Count;
        public int FailedCount => FailedItems.Count;
        public int SkippedCount => SkippedItems.Count;

        private TransferViewModel()
        {
            // the workers change the lists from their own threads
            QueueItems.CollectionChanged += (s, e) => Device.BeginInvokeOnMainThread(() => OnPropertyChanged(nameof(QueueCount)));
            SuccessItems.CollectionChanged += (s, e) => Device.BeginInvokeOnMainThread(() => OnPropertyChanged(nameof(SuccessCount)));
            FailedItems.CollectionChanged += (s, e) => Device.BeginInvokeOnMainThread(() => OnPropertyChanged(nameof(FailedCount)));
            SkippedItems.CollectionChanged += (s, e) => Device.BeginInvokeOnMainThread(() => OnPropertyChanged(nameof(SkippedCount)));
        }

        public static TransferViewModel Instance()
        {
            return _instance ?? (_instance = new TransferViewModel());
        }
    }
}
