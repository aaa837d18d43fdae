/*
 * Lists successful transfers from the shared transfer view model and manages a multi-select mode
 * shown through a bottom toolbar. Tapping a row toggles its selection while the toolbar is visible
 * and otherwise opens the task detail page. Toolbar buttons select or clear all items, pass the
 * selected ones to the transfer manager for retry, remove them from the list, or leave selection
 * mode. After each change SetButtonState relabels the buttons, picks the select-all icon and shows
 * or hides the toolbar from the current selection count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Transfer;
using FTPRushMobile.ViewModels;
using Settings = FTPRushCore.Settings;

namespace FTPRushMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SuccessfulTransferPage: ContentPage
	{
		public SuccessfulTransferPage ()
		{
			InitializeComponent ();
            // The page binds to the view model's singleton, so it shows the same SuccessItems that
            // the button handlers change.
            BindingContext = TransferViewModel.Instance();
            // With nothing selected yet, passing true hides the toolbar when the page opens.
            SetButtonState(true);
        }

        private async void OnItemClicked(object sender, EventArgs args)
        {
            StackLayout stackLayout = (StackLayout)sender;
            // The sender is the row's StackLayout, and the item comes from its parent's binding
            // context; if that is not a TransferItem, the tap is ignored.
            TransferItem item = stackLayout.Parent.BindingContext as TransferItem;
            if (item != null)
            {
                if (IsToolbarVisible())
                {
                    item.IsSelected = !item.IsSelected;
                    // Unselecting the last selected item makes the count zero, so this call hides
                    // the toolbar.
                    SetButtonState(true);
                }
                else
                {
                    TaskDetailPage.ShowTaskDetail(Navigation, item);
                }
            }
        }

        public async void OnButtonClicked(object sender, EventArgs args)
        {
            Button button = (Button)sender;

            if (button == Button_Select)
            {
                // The button's current label, which SetButtonState sets, decides whether this
                // selects or clears every item.
                if (button.Text == Settings.Options.Lang[Settings.L.SelectAll])
                {
                    foreach (TransferItem item in TransferViewModel.Instance().SuccessItems)
                    {
                        item.IsSelected = true;
                    }
                }
                else
                {
                    foreach (TransferItem item in TransferViewModel.Instance().SuccessItems)
                    {
                        item.IsSelected = false;
                    }
                }
                // Passing false keeps the toolbar open after clearing every item, so Cancel and
                // Select stay reachable.
                SetButtonState(false);
                return;
            }
            if (button == Button_Reset)
            {
                List<TransferItem> resetList = new List<TransferItem>();
                foreach (TransferItem item in TransferViewModel.Instance().SuccessItems.ToList())
                {
                    if (item.IsSelected)
                    {
                        item.IsSelected = false;
                        resetList.Add(item);
                    }
                }
                // Items are unselected before they are handed over, so they do not come back still
                // marked as selected.
                TransferManager.Instance().ResetSuccessfulItemRange(resetList);
            }
            if (button == Button_Delete)
            {
                // The loop walks a copy, because removing items from the collection being
                // enumerated would throw.
                foreach (TransferItem item in TransferViewModel.Instance().SuccessItems.ToList())
                {
                    if (item.IsSelected)
                    {
                        TransferViewModel.Instance().SuccessItems.Remove(item);
                    }
                }
            }
            if (button == Button_Cancel)
            {
                foreach (TransferItem item in TransferViewModel.Instance().SuccessItems)
                {
                    item.IsSelected = false;
                }
                BottomToolBar.IsVisible = false;
                return;
            }
            // Reset and Delete reach this call; since neither leaves any item selected, the
            // toolbar is hidden.
            SetButtonState(true);
        }

        public bool IsToolbarVisible()
        {
            return BottomToolBar.IsVisible;
        }

        private int GetSelectedCount()
        {
            int count = 0;
            foreach (TransferItem item in TransferViewModel.Instance().SuccessItems)
            {
                if (item.IsSelected)
                {
                    count++;
                }
            }
            return count;
        }

        public void SetButtonState(bool pop)
        {
            Button_Reset.Text = Settings.Options.Lang[Settings.L.Retry];
            Button_Delete.Text = Settings.Options.Lang[Settings.L.Delete];
            Button_Cancel.Text = Settings.Options.Lang[Settings.L.Cancel];

            int selectedCount = GetSelectedCount();

            // Equal counts switch the button to deselect-all; with no items, 0 equals 0, so it
            // also shows deselect-all.
            if (selectedCount == TransferViewModel.Instance().SuccessCount)
            {
                Button_Select.ImageSource = ImageSource.FromResource("FTPRushMobile.Images.unselect_all.png");
                Button_Select.Text = Settings.Options.Lang[Settings.L.DiselectAll];
            }
            else
            {
                Button_Select.ImageSource = ImageSource.FromResource("FTPRushMobile.Images.select_all.png");
                Button_Select.Text = Settings.Options.Lang[Settings.L.SelectAll];
            }

            if (selectedCount >= 1)
            {
                Button_Delete.IsEnabled = true;
                // Any selection forces the toolbar visible, which turns row taps into selection
                // toggles.
                BottomToolBar.IsVisible = true;
            }
            else
            {
                Button_Delete.IsEnabled = false;
                if (pop)
                {
                    BottomToolBar.IsVisible = false;
                }
            }
        }

        async void CheckBoxTapped(object sender, bool e)
        {
            // A checkbox change recomputes the count, so checking one item opens the toolbar.
            SetButtonState(true);
        }
    }
}
