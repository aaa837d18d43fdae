/*
 * Shows a popup listing the saved servers, with a local entry placed first, so a set of files can
 * be shared to one of them. Tapping an entry closes this popup and opens a file-target popup for
 * that server, passing the same file list on.
 */
using System.Collections.Generic;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushMobile.ViewModels;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRushMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectShareTargetView
    {
        private List<string> _fileList;
        
        public SelectShareTargetView(List<string> fileList)
        {
            InitializeComponent();
            
            var vm = new ServersViewModel();
            (Application.Current as App).LoadServerItems(vm);
            // Inserted after loading, so the local entry always heads the list.
            vm.Items.Insert(0, Server.Local);
            BindingContext = vm;
            
            CloseWhenBackgroundIsClicked = true;
            
            labelTitle.Text = Options.Lang[L.ShareFilesTo];
            ButtonCancel.Text = Options.Lang[L.Cancel];
            
            _fileList = fileList;
        }

        private async void OnItemClicked(object sender, System.EventArgs args)
        {
            // This popup is popped before the next one is pushed, so the file view replaces it
            // instead of stacking on top.
            await PopupNavigation.Instance.PopAsync();
            
            var serverView = (StackLayout) sender;
            
            // The item template must keep the tapped layout directly inside an element bound to a
            // Server, or this is null.
            var server = serverView.Parent.BindingContext as Server;
            var fileView = new SelectShareTargetFileView(_fileList);
            await PopupNavigation.Instance.PushAsync(fileView);
            fileView.SetLocalMode(server == Server.Local);
            await fileView.LoginServer(server);
        }

        protected override bool OnBackButtonPressed()
        {
            PopupNavigation.Instance.PopAsync();
            // Returning true keeps the default back navigation from running, so only this popup
            // closes.
            return true;
        }

        private void OnCancelClicked(object sender, System.EventArgs e)
        {
            PopupNavigation.Instance.PopAsync();
        }
    }
}
