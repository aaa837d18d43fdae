/*
 * Shows a popup where the user picks a destination directory for a list of shared paths, either on
 * the device or on a connected remote server, and then copies or queues those paths there. Two
 * FileViewModel instances exist side by side, and _isLocal decides which one GetViewModel returns,
 * so every handler acts on the active side. View-model events update the title, the path label and
 * the enabled state of the buttons. Select either copies the items locally and updates the
 * directory cache, or hands each item to TransferManager for upload, and then closes the popup.
 * Back reopens SelectShareTargetView with the same list.
 */
using FTPRushCore;
using FTPRushCore.Cache;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushCore.ViewModels;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRushMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectShareTargetFileView : PopupPage
    {
        FileViewModel _localFileViewModel;
        FileViewModel _remoteFileViewModel;

        /// <summary>
        /// Starts as true, so the local side is shown until SetLocalMode switches it.
        /// </summary>
        bool _isLocal = true;

        /// <summary>
        /// Kept so that select can process these paths and back navigation can rebuild the previous
        /// popup with the same list.
        /// </summary>
        List<string> _shareFileList;
        public SelectShareTargetFileView(List<string> fileList)
        {
            InitializeComponent();

            _localFileViewModel = new FileViewModel(true, true);
            _remoteFileViewModel = new FileViewModel(false, true);

            // Only the remote model's ActionEvent is subscribed, but the handler reads state from
            // whichever side is active.
            _remoteFileViewModel.ActionEvent += OnActionEvent;
            _localFileViewModel.DirChangeEvent += DirChangeEvent;
            _remoteFileViewModel.DirChangeEvent += DirChangeEvent;

            _localFileViewModel.ConnectEvent += ConnectEvent;
            _remoteFileViewModel.ConnectEvent += ConnectEvent;

            SetLanguage();

            _shareFileList = fileList;
        }

        void Refresh()
        {
            GetViewModel().Refresh();
        }

        async void CreateDir()
        {
            var name = await CreateDirecotryPage.GetDirName();
            // A null or empty name is treated as a cancelled dialog.
            if (name == null || name == string.Empty)
                return;

            if (_isLocal)
            {
                // The path is plain concatenation, so CurrentDir must already end with a
                // separator; "/sdcard/" plus "new" gives "/sdcard/new".
                Rush.MkDir(GetViewModel().CurrentDir + name);
                Refresh();
            }
            else
            {
                await GetRemoteViewModel().CreateDirectory(name);
            }
        }

        /// <summary>
        /// The bool argument is ignored; connection state is read from the active view model
        /// whichever side raised the event.
        /// </summary>
        void ConnectEvent(object sender, bool e)
        {
            if (GetViewModel().IsConnected)
            {
                labelTitle.Text = Options.Lang[L.CONNECTED] + " " + GetViewModel().Title;

                ButtonCreate.IsEnabled = true;
                ButtonSelect.IsEnabled = true;
            }
            else
            {
                ButtonCreate.IsEnabled = false;
                ButtonSelect.IsEnabled = false;
            }
        }
        /// <summary>
        /// The sender is ignored here too; the label always shows the active side's directory.
        /// </summary>
        void DirChangeEvent(object sender, string e)
        {
            label.Text = GetViewModel().CurrentDir;
        }
        async Task OnActionEvent(object sender, bool e)
        {
            if (GetViewModel().IsActioning)
            {
                await ActionPage.ShowAction(GetViewModel());
            }
            else
            {
                await ActionPage.CloseAction();
            }
        }

        public virtual FileViewModel GetViewModel()
        {
            if (_isLocal)
                return _localFileViewModel;
            else
                return _remoteFileViewModel;
        }

        public bool IsLocalMode()
        {
            return _isLocal;
        }

        /// <summary>
        /// Rebinding BindingContext makes the list show the chosen side. The label shows the action
        /// message while that side is busy, and the refresh spinner mirrors IsActioning.
        /// </summary>
        public void SetLocalMode(bool local)
        {
            _isLocal = local;
            BindingContext = GetViewModel();

            labelTitle.Text = Options.Lang[L.CONNECTED] + " " + GetViewModel().Title;
            if (GetViewModel().IsActioning)
            {
                label.Text = GetViewModel().ActionMsg;
            }
            else
            {
                label.Text = GetViewModel().CurrentDir;
            }

            ListView.IsRefreshing = GetViewModel().IsActioning;
        }

        public async Task LoginServer(Server server)
        {
            await GetViewModel().Login(server);
        }

        public FileViewModel GetRemoteViewModel()
        {
            return _remoteFileViewModel;
        }

        public FileViewModel GetLocalViewModel()
        {
            return _localFileViewModel;
        }

        async void OnItemClicked(object sender, EventArgs args)
        {
            // The sender is the StackLayout inside the item template; its parent carries the
            // RushFileInfo as its binding context.
            var layout = (StackLayout)sender;
            RushFileInfo info = layout.Parent.BindingContext as RushFileInfo;

            if (info != null)
            {
                //目录
                if (info.Dir)
                {
                    GetViewModel().ChangeDir(info.Name);

                    return;
                }
            }
        }
        /// <summary>
        /// Returning true consumes the hardware back press after swapping this popup for the
        /// previous selection popup.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            PopupNavigation.Instance.PopAsync(true);

            PopupNavigation.Instance.PushAsync(new SelectShareTargetView(_shareFileList), true);

            return true;
        }


        public async void OnButtonClicked(object sender, EventArgs args)
        {
            Button button = (Button)sender;
            if (button == ButtonBack)
            {
                PopupNavigation.Instance.PopAsync(true);

                PopupNavigation.Instance.PushAsync(new SelectShareTargetView(_shareFileList), true);
            }
            if (button == ButtonSelect)
            {
                if (_isLocal)
                {
                    foreach (var item in _shareFileList)
                    {
                        // For example, item "/data/share/photos" with CurrentDir
                        // "/sdcard/Download/" gives dest "/sdcard/Download/photos".
                        var dest = GetViewModel().CurrentDir + Rush.GetPathLastPart(item);
                        if (Rush.DirectoryExist(item))
                        {
                            Rush.MkDir(dest);
                            // Subdirectories are created before any file is copied, so each copy
                            // has its folder. Relative paths keep the structure, mapping
                            // "/data/share/photos/trip/a.jpg" to
                            // "/sdcard/Download/photos/trip/a.jpg".
                            foreach (var dir in Directory.GetDirectories(item, "*", SearchOption.AllDirectories))
                                Rush.MkDir(Path.Combine(dest, Path.GetRelativePath(item, dir)));
                            foreach (var file in Directory.GetFiles(item, "*", SearchOption.AllDirectories))
                                Rush.CopyFile(file, Path.Combine(dest, Path.GetRelativePath(item, file)));
                            // Only the top-level copied directory is registered in the cache, with
                            // DateTime.MinValue as its time.
                            DirectoryCache.Instance().AddDir(dest, DateTime.MinValue, Server.Local);
                        }
                        else
                        {
                            Rush.CopyFile(item, dest);
                            // A copied file enters the cache with its size only if FileInfo
                            // returns a result for the destination.
                            RushFileInfo info = Rush.FileInfo(dest);
                            if (info != null)
                                DirectoryCache.Instance().AddFile(dest, info.Size, DateTime.MinValue, Server.Local);
                        }
                    }
                    await (Application.Current as App).RefreshFileList(Server.Local);
                }
                else
                {
                    // Remote targets are queued through TransferManager for the remote view model;
                    // those calls are not awaited here.
                    foreach (var item in _shareFileList)
                    {
                        if (Rush.DirectoryExist(item))
                            TransferManager.Instance().TransferLocalDir(item, _remoteFileViewModel);
                        else
                            TransferManager.Instance().TransferLocalFile(item, _remoteFileViewModel);
                    }
                }
                await PopupNavigation.Instance.PopAsync(true);
                return;
            }
            if(button == ButtonCreate)
            {
                // Unlike CreateDir, this path calls CreateDirectory on the active view model for
                // both sides and then reloads the listing.
                string dirName = await CreateDirecotryPage.GetDirName();
                if (string.IsNullOrEmpty(dirName))
                    return;

                await GetViewModel().CreateDirectory(dirName);
                Refresh();
            }
        }

        public void SetLanguage()
        {

            // Both titles are refreshed, but the title label uses only the active side's title.
            GetLocalViewModel().SetTitle();
            GetRemoteViewModel().SetTitle();

            labelTitle.Text = Options.Lang[L.CONNECTED] + " " + GetViewModel().Title;
            ButtonCreate.Text = Options.Lang[L.CREATE_DIR];
            ButtonSelect.Text = Options.Lang[L.SELECT];
            ButtonBack.Text = Options.Lang[L.BACK];
        }
    }
}
