/*
 * Shows a popup listing the saved servers and closes it on a tap, on cancel, on back or on a
 * background tap; picking a server hands it to the supplied FileView to log in.
 */
using System;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushMobile.ViewModels;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRushMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectServerPage : PopupPage
    {
        FileView _fileView;

        public SelectServerPage(FileView fileView)
        {
            InitializeComponent();

            ServersViewModel serversViewModel = new ServersViewModel();
            (Application.Current as App).LoadServerItems(serversViewModel);
            BindingContext = serversViewModel;

            CloseWhenBackgroundIsClicked = true;
            _fileView = fileView;

            labelTitle.Text = Options.Lang[L.SELECT_SERVER];
            ButtonCancel.Text = Options.Lang[L.CANCEL];
        }

        async void OnItemClicked(object sender, EventArgs args)
        {
            // The popup is dismissed before the login is awaited.
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);

            // The tapped StackLayout's parent holds the Server as its binding context; the as-cast
            // gives null for anything else.
            Server server = ((StackLayout)sender).Parent.BindingContext as Server;

            await _fileView.LoginServer(server);
        }

        protected override bool OnBackButtonPressed()
        {
            PopupNavigation.Instance.PopAsync(true);
            // Returning true stops the default back navigation, so only the popup closes.
            return true;
        }

        void OnCancelClicked(object sender, EventArgs e)
        {
            PopupNavigation.Instance.PopAsync(true);
        }
    }
}
