/*
 * Shows the saved server list and lets the user either log in to a server or, while the bottom
 * toolbar is visible, select several servers for bulk actions. A tap on an item logs in during
 * normal mode and toggles that item's selection in multi-select mode. The toolbar buttons select
 * or unselect all, delete, edit or cancel. SetButtonState recomputes button labels, enablement and
 * toolbar visibility from the selected count. _inProcess keeps a second login or add popup from
 * starting while one is still being awaited.
 */
using FTPRushCore.Models;
using FTPRushMobile.ViewModels;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Application = Xamarin.Forms.Application;

namespace FTPRushMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServersPage : ContentPage
    {
        /// <summary>
        /// Set only around the awaited login and add popup. A tap that arrives during the await
        /// sees true and is ignored.
        /// </summary>
        private bool _inProcess;

        private MenuItem _menuEdit = new MenuItem();
        private MenuItem _menuDelete = new MenuItem();

        public ServersPage()
        {
            InitializeComponent();
            NavBarLayout.Children.Add(labelSites, new Rectangle(0.2, 0.5, 0.9, 1), AbsoluteLayoutFlags.All);
            // x = 1 with a proportional position and an absolute 30x50 size pins the add button to
            // the right edge.
            NavBarLayout.Children.Add(buttonAdd, new Rectangle(1, 0.5, 30, 50),AbsoluteLayoutFlags.PositionProportional);
            
            // Must run before SetButtonState, because that method reads Items through
            // GetViewModel, which depends on BindingContext being set here.
            LoadServerItems();
            SetLanguage();
            // With nothing selected yet, passing true hides the toolbar, so the page opens in
            // normal mode.
            SetButtonState(true);
            
        }

        public void LoadServerItems()
        {
            BindingContext = new ServersViewModel();
            (Application.Current as App).LoadServerItems(GetViewModel());
        }

        private async void OnItemClicked(object sender, System.EventArgs args)
        {
            // The tapped StackLayout's parent carries the Server as its BindingContext.
            Server server = (sender as StackLayout).Parent.BindingContext as Server;
            // Toolbar visibility is the only marker of multi-select mode.
            if (IsToolbarVisible()) //Multiselection mode
            {
                server.IsSelected = !server.IsSelected;
                // Passing true hides the toolbar again once the last item is deselected.
                SetButtonState(true);
            } else if (!_inProcess)
            {
                _inProcess = true;
                await App.LoginServer(server);
                _inProcess = false;
            }
        }

        public async void OnAddButtonClicked(object sender, System.EventArgs args)
        {
            if (!_inProcess)
            {
                _inProcess = true;
                await Navigation.PushPopupAsync(new ServerDetailsPage(GetViewModel(), null),true);
                _inProcess = false;
            }
        }

        public async void OnButtonClicked(object sender, System.EventArgs args)
        {
            var button = (Xamarin.Forms.Button)sender;
            // The button's current caption decides the action: when it reads SELECTALL every item
            // is selected, otherwise every item is cleared.
            if (button == Button_Select)
            {
                foreach (var item in GetViewModel().Items)
                {
                    if (button.Text == FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.SELECTALL])
                    {
                        item.IsSelected = true;
                    } else
                    {
                        item.IsSelected = false;
                    }
                }
                // false keeps the toolbar open even when the count drops to zero, and the return
                // skips HideToolbar.
                SetButtonState(false);
                return;
            }
            if (button == Button_Delete)
            {
                foreach (var server in GetViewModel().GetSelectedItems())
                {
                    if (server.IsSelected)
                        GetViewModel().DeleteItem(server);
                }
                // The list is persisted only after all selected items are removed.
                await (Application.Current as App).SaveServerItems(GetViewModel());
            }
            if (button == Button_Edit)
            {
                // Edit is enabled only when exactly one item is selected, so this loop normally
                // opens a single popup. The selection is cleared before the popup opens.
                foreach (var server in GetViewModel().GetSelectedItems())
                {
                    server.IsSelected = false;
                    if (!_inProcess)
                    {
                        await Navigation.PushPopupAsync(new ServerDetailsPage(GetViewModel(), server));
                    }
                }

            }
            if (button == Button_Cancel)
            {
                foreach (var item in GetViewModel().Items)
                {
                    item.IsSelected = false;
                }
            }
            // Reached after delete, edit or cancel. It clears every selection and closes
            // multi-select mode.
            HideToolbar();
        }

        public bool IsToolbarVisible()
        {
            return BottomToolBar.IsVisible;
        }

        public void HideToolbar()
        {
            foreach (var item in GetViewModel().Items)
            {
                item.IsSelected = false;
            }
            BottomToolBar.IsVisible = false;
        }

        private async void CheckBoxTapped(object sender, bool e)
        {
            SetButtonState(true);
        }
        public ServersViewModel GetViewModel()
        {
            return BindingContext as ServersViewModel;
        }
        protected override bool OnBackButtonPressed()
        {
            // Returning false leaves back-button handling to the default behaviour.
            return false;
        }
        public void SetLanguage()
        {
            labelSites.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.SITES];
        }
        private int GetSelectedCount()
        {
            return GetViewModel().GetSelectedItems().Count;
        }
        public void SetButtonState(bool pop)
        {
            Button_Delete.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.DELETE];
            Button_Cancel.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.CANCEL];
            Button_Edit.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.RENAME];
            int count = GetSelectedCount();
            // With 3 items and 3 selected, the button offers UNSELECTALL. With 3 items and 1
            // selected, it offers SELECTALL. An empty list gives 0 == 0, so the button also offers
            // UNSELECTALL.
            if (count == GetViewModel().Items.Count)
            {
                Button_Select.ImageSource = ImageSource.FromResource("FTPRushMobile.Images.unselect_all.png");
                Button_Select.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.UNSELECTALL];
            } else
            {
                Button_Select.ImageSource = ImageSource.FromResource("FTPRushMobile.Images.select_all.png");
                Button_Select.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.SELECTALL];
            }
            // A count of 2 enables Delete and disables Edit. A count of 1 enables both.
            if (count >= 1)
            {
                Button_Delete.IsEnabled = true;
                Button_Edit.IsEnabled = false;
                BottomToolBar.IsVisible = true;
                if (count == 1)
                {
                    Button_Edit.IsEnabled = true;
                }
            } else
            {
                Button_Delete.IsEnabled = false;
                Button_Edit.IsEnabled = false;
                // The select-all branch passes false, so the toolbar stays visible after
                // everything is unselected.
                if (pop)
                {
                    BottomToolBar.IsVisible = false;
                }
            }
        }
    }
}
