/*
 * Shows the shared TransferViewModel's skipped items in one of two modes, chosen by whether
 * BottomToolBar is visible. While the bar is hidden, tapping an item opens its details; while it
 * is shown, tapping toggles the item's selection. SetButtonState relabels the buttons, offers
 * Select all or Unselect all, and enables Delete only when something is selected. It also shows
 * the bar whenever any item is selected.
 */
using System;
using System.Linq;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushMobile.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRushMobile.Views
{
    /// <summary>
    /// The transfers skipped (target exists, filters); Reset puts them back in the queue
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SkippedTransferPage : ContentPage
    {
        public SkippedTransferPage()
        {
            InitializeComponent();
            BindingContext = TransferViewModel.Instance();
            SetButtonState(true);
        }

        void OnItemClicked(object sender, EventArgs args)
        {
            // The sender is the item's layout; its parent carries the TransferItem, and a tap
            // without one is ignored.
            TransferItem item = ((StackLayout)sender).Parent.BindingContext as TransferItem;
            if (item == null)
            {
                return;
            }

            if (BottomToolBar.IsVisible)
            {
                item.IsSelected = !item.IsSelected;
                SetButtonState(true);
            }
            else
            {
                TaskDetailPage.ShowTaskDetail(Navigation, item);
            }
        }

        public void OnButtonClicked(object sender, EventArgs args)
        {
            Button button = (Button)sender;
            var items = TransferViewModel.Instance().SkippedItems;
            if (button == Button_Select)
            {
                // The button's current label sets the direction, and it reads Select all only
                // while some item is unselected.
                bool select = button.Text == Options.Lang[L.SELECT_ALL_TRANSFERS];
                foreach (TransferItem item in items)
                {
                    item.IsSelected = select;
                }
                // Passing false keeps the bar shown even after unselecting everything, so the user
                // can still act or press Cancel.
                SetButtonState(false);
                return;
            }

            // Copied to a list before the manager changes the collection, so the loops below don't
            // enumerate a collection that is changing.
            var selected = items.Where(item => item.IsSelected).ToList();
            if (button == Button_Reset)
            {
                foreach (TransferItem item in selected)
                {
                    // Cleared before the reset, so the items go back to the queue unselected.
                    item.IsSelected = false;
                }
                TransferManager.Instance().ResetSkippedItemRange(selected);
            }
            if (button == Button_Delete)
            {
                TransferManager.Instance().RemoveSkippedItemRange(selected);
            }
            if (button == Button_Cancel)
            {
                foreach (TransferItem item in items)
                {
                    item.IsSelected = false;
                }
                BottomToolBar.IsVisible = false;
                return;
            }
            SetButtonState(true);
        }

        void SetButtonState(bool pop)
        {
            Button_Reset.Text = Options.Lang[L.RESET];
            Button_Delete.Text = Options.Lang[L.DELETE];
            Button_Cancel.Text = Options.Lang[L.CANCEL];

            int count = TransferViewModel.Instance().SkippedItems.Count(item => item.IsSelected);
            // With no items, count 0 equals SkippedCount 0, so the button shows Unselect all.
            bool all = count == TransferViewModel.Instance().SkippedCount;
            Button_Select.ImageSource = ImageSource.FromResource(all ? "FTPRushMobile.Images.unselect_all.png" : "FTPRushMobile.Images.select_all.png");
            Button_Select.Text = Options.Lang[all ? L.UNSELECT_ALL_TRANSFERS : L.SELECT_ALL_TRANSFERS];

            Button_Delete.IsEnabled = count >= 1;
            if (count >= 1)
            {
                BottomToolBar.IsVisible = true;
            }
            else if (pop)
            {
                BottomToolBar.IsVisible = false;
            }
        }

        void CheckBoxTapped(object sender, bool e)
        {
            SetButtonState(true);
        }
    }
}
