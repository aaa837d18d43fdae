/*
 * Code-behind for a page that lists failed transfers from the shared TransferViewModel and offers
 * a bottom toolbar for working on several at once. Selection is kept on each TransferItem's
 * IsSelected flag, so every handler reads and writes the same FailedItems collection. Tapping a
 * row either toggles its selection or opens its details, depending on whether the toolbar is
 * showing. Toolbar buttons select or unselect all, reset or remove the selected items, or cancel.
 * SetButtonState then recomputes the labels, the select-all icon and the toolbar's visibility from
 * the selection count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushMobile.ViewModels;
using FTPRushMobile.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRushMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FailedTransferPage : ContentPage
    {
        

        public FailedTransferPage()
        {
            InitializeComponent();

            BindingContext = TransferViewModel.Instance();
            // Passing true hides the toolbar when nothing is selected, so the page opens outside
            // selection mode unless items were already selected.
            SetButtonState(true);
        }


        async void OnItemClicked(object sender, EventArgs args)
        {
            
            // The row's TransferItem comes from the binding context of the tapped StackLayout's
            // parent; the cast assumes the sender is a StackLayout.
            TransferItem item = ((StackLayout)sender).Parent.BindingContext as TransferItem;

            if (item != null)
            {
                // A visible toolbar means selection mode, so a tap toggles the item instead of
                // navigating.
                if (IsToolbarVisible())
                {
                    item.IsSelected = !item.IsSelected;
                    SetButtonState(true);
                }
                else
                {
                    TaskDetailPage.ShowTaskDetail(this.Navigation, item);
                }
            }


        }




        public async void OnButtonClicked(object sender, EventArgs args )
        {
 
            Button button = (Button) sender;

            if (button == Button_Select)
            {
     
                // The button's current text decides the action; SetButtonState shows the
                // unselect-all text only when every failed item is selected.
                if (button.Text == Options.Lang[L.SELECT_ALL_TRANSFERS])
                {
                    foreach (TransferItem item in TransferViewModel.Instance().FailedItems)
                    {
                        item.IsSelected = true;
                    }
                }
                else
                {
                    foreach (TransferItem item in TransferViewModel.Instance().FailedItems)
                    {
                        item.IsSelected = false;
                    }
                }

                // Passing false keeps the toolbar open after unselecting all, so the user stays in
                // selection mode with zero items selected.
                SetButtonState(false);
                return;
            }

            if (button == Button_Reset)
            {
                List<TransferItem> items = new List<TransferItem>();

                // Selected items are cleared of their flag before being handed on, so the count is
                // zero when SetButtonState runs below.
                foreach (TransferItem item in TransferViewModel.Instance().FailedItems.ToList())
                {
                    if (item.IsSelected)
                    {
                        item.IsSelected = false;
                        items.Add(item);
                     
                    }
                }

                TransferManager.Instance().ResetFailedItemRange(items);
                




            }


            if (button == Button_Delete)
            {

                
                   

                        // Iterating a ToList copy lets items be removed from FailedItems without
                        // changing the collection being enumerated.
                        foreach (TransferItem item in TransferViewModel.Instance().FailedItems.ToList())
                        {
                            if (item.IsSelected)
                            {
                               
                                TransferViewModel.Instance().FailedItems.Remove(item);

                            }
                        }

                    


            }

            if (button == Button_Cancel)
            {
                foreach (TransferItem item in TransferViewModel.Instance().FailedItems)
                {
                    item.IsSelected = false;
                }

                // Cancel hides the toolbar directly and returns, skipping SetButtonState.
                BottomToolBar.IsVisible = false;
                return;

            }

            // Reached after Reset or Delete; with no items left selected and pop true, the toolbar
            // hides.
            SetButtonState(true);

        }



        public bool IsToolbarVisible()
        {
            return BottomToolBar.IsVisible;
        }

        private int GetSelectedCount()
        {
            int count = 0;

            foreach (TransferItem item in TransferViewModel.Instance().FailedItems)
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
            Button_Reset.Text = Options.Lang[L.RESET];
            Button_Delete.Text = Options.Lang[L.DELETE];
            Button_Cancel.Text = Options.Lang[L.CANCEL];

            int count = GetSelectedCount();

            // For example, with 3 failed items and 3 selected the button offers unselect-all; with
            // 2 selected it offers select-all.
            if (count == TransferViewModel.Instance().FailedCount)
            {
                Button_Select.ImageSource = ImageSource.FromResource("FTPRushMobile.Images.unselect_all.png");
                Button_Select.Text = Options.Lang[L.UNSELECT_ALL_TRANSFERS];
            }
            else
            {
                Button_Select.ImageSource = ImageSource.FromResource("FTPRushMobile.Images.select_all.png");
                Button_Select.Text = Options.Lang[L.SELECT_ALL_TRANSFERS];
            }

            if (count >= 1)
            {
                Button_Delete.IsEnabled = true;
                BottomToolBar.IsVisible = true;
            }
            else
            {
                Button_Delete.IsEnabled = false;
                // pop decides whether an empty selection also closes the toolbar or leaves it
                // open.
                if (pop)
                {
                    BottomToolBar.IsVisible = false;
                }

            }
        }


        private async void CheckBoxTapped(object sender, bool e)
        {
            // Each checkbox change refreshes the toolbar so labels and the Delete button follow
            // the new count.
            SetButtonState(true);
        }

       
    }


}
