/*
 * Shows the queued transfer items held by the shared TransferViewModel and manages multi-selection
 * over them through a bottom toolbar. Tapping an item toggles its selection while the toolbar is
 * visible, and otherwise opens its task detail. The toolbar buttons select or clear all items,
 * delete the selected ones, or close the toolbar. After each change, SetButtonState recounts the
 * selection to set the select button's label and icon, enable or disable delete, and show or hide
 * the toolbar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTPRushCore.Settings;
using FTPRushMobile.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRushMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QueuedFilePage : ContentPage
    {
        public QueuedFilePage()
        {
            InitializeComponent();
            BindingContext = TransferViewModel.Instance();
            SetButtonState(true);
        }

        private async void OnItemClicked(object sender, EventArgs args)
        {
            // The tapped StackLayout's parent carries the bound item; a non-TransferItem context
            // gives null and the tap is ignored.
            var _File = ((StackLayout)sender).Parent.BindingContext as FTPRushCore.Models.TransferItem;
            if (_File != null)
            {
                if (IsToolbarVisible())
                {
                    _File.IsSelected = !_File.IsSelected;
                    SetButtonState(true);
                }
                else
                {
                    TaskDetailPage.ShowTaskDetail(Navigation, _File);
                }
            }
        }

        public async void OnButtonClicked(object sender, EventArgs args)
        {
            Button btn = (Button)sender;            
            if (btn == Button_Select)
            {
                // The button's current localized label is the only record of whether this is
                // select-all or unselect-all, so SetButtonState must keep the label in step.
                if (btn.Text == Options.Lang[L.APPEND_SELECT_ALL])
                {
                    foreach (var _File in TransferViewModel.Instance().QueueItems)
                    {
                        _File.IsSelected = true;
                    }
                }
                else
                {
                    foreach (var _File in TransferViewModel.Instance().QueueItems)
                    {
                        _File.IsSelected = false;
                    }
                }
                // Passing false keeps the toolbar open even after everything is unselected.
                SetButtonState(false);
                return;
            }

            if (btn == Button_Delete)
            {
                // Iterates a copy so removals from QueueItems don't change the sequence being
                // enumerated; execution then falls through to SetButtonState(true), which hides
                // the toolbar once nothing remains selected.
                foreach (var _File in TransferViewModel.Instance().QueueItems.ToList())
                {
                    if (_File.IsSelected)
                    {
                        TransferViewModel.Instance().QueueItems.Remove(_File);
                    }
                }                
            }

            if (btn == Button_Cancel)
            {
                foreach (var _File in TransferViewModel.Instance().QueueItems)
                {
                    _File.IsSelected = false;
                }
                BottomToolBar.IsVisible = false;                
                return;
            }

            SetButtonState(true);
        }

        public bool IsToolbarVisible()
        {
            return BottomToolBar.IsVisible;
        }

        private int GetSelectedCount()
        {
            int c = 0;
            foreach (var _File in TransferViewModel.Instance().QueueItems)
            {
                if (_File.IsSelected) c++;
            }

            return c;
        }

        public void SetButtonState(bool pop)
        {
            Button_Delete.Text = Options.Lang[L.APPEND_DELETE];
            Button_Cancel.Text = Options.Lang[L.CLOSE];

            int c = GetSelectedCount();
            // With 3 queued and 3 selected the button offers unselect; with 2 selected it offers
            // select all. An empty queue also matches (0 == 0).
            if (c == TransferViewModel.Instance().QueueCount)
            {
                Button_Select.ImageSource = ImageSource.FromResource("FTPRushMobile.Images.unselect_all.png");
                Button_Select.Text = Options.Lang[L.ALLOW_CANCEL_SELECT];
            }
            else
            {
                Button_Select.ImageSource = ImageSource.FromResource("FTPRushMobile.Images.select_all.png");
                Button_Select.Text = Options.Lang[L.APPEND_SELECT_ALL];
            }

            if (c >= 1)
            {
                Button_Delete.IsEnabled = true;
                BottomToolBar.IsVisible = true;
            }
            else
            {
                Button_Delete.IsEnabled = false;
                // pop decides whether an empty selection closes the toolbar.
                if (pop) BottomToolBar.IsVisible = false;
            }
        }

        private async void CheckBoxTapped(object sender, bool e)
        {
            // Checking any item makes the count at least 1, which reveals the toolbar and enables
            // selection mode for taps.
            SetButtonState(true);
        }
    }
}
