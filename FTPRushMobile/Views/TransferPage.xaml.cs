/*
 * Drives a tabbed transfer screen with a custom title bar holding a title label and a "more" menu
 * button, and places the tab bar at the bottom on Android. The view model's QueueCount changes,
 * the transfer manager's IsActive changes and tab switches all lead to SetButtonMore and SetTitle,
 * which keep the title and the button's menu in line with the current tab and queue state. The
 * menu offers Start or Stop plus Clear, and each item forwards to the shared TransferManager
 * instance. The back button returns to the server page.
 */
using System;
using System.Collections.Generic;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushMobile.Extensions;
using FTPRushMobile.ViewModels;
using Plugin.Badge.Abstractions;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;
using MenuItem = Xamarin.Forms.MenuItem;

namespace FTPRushMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TransferPage
    {
        /// <summary>
        /// Built once and reused: SetButtonMore places two of them into buttonMore's Items, and
        /// SetLanguage relabels them in place.
        /// </summary>
        private readonly MenuItem _startProcess = new MenuItem();
        private readonly MenuItem _stopProcess = new MenuItem();
        private readonly MenuItem _clear = new MenuItem();

        public TransferPage()
        {
            InitializeComponent();

            BarBackgroundColor = Color.FromHex("F5F5F5");
            On<Android>().SetToolbarPlacement(ToolbarPlacement.Bottom);
            On<Android>().SetBarSelectedItemColor(Color.FromHex("007fff"));
            On<Android>().SetBarItemColor(Color.Gray);

            // With AbsoluteLayoutFlags.All, the title starts at 10% of the bar width, spans 90%
            // and is vertically centred. The button uses PositionProportional only, so it sits at
            // the right edge, centred vertically, at a fixed 30 by 50 size.
            NavBarLayout.Children.Add(labelTitle, new Rectangle(  0.1, 0.5 , 0.9, 1), AbsoluteLayoutFlags.All);
            NavBarLayout.Children.Add(buttonMore, new Rectangle(  1, 0.5 , 30, 50), AbsoluteLayoutFlags.PositionProportional);

            // Children must hold at least four pages, or this indexing throws.
            Children[0].IconImageSource = ImageManager.Queue_Transfer;
            Children[1].IconImageSource = ImageManager.Queue_Success;
            Children[2].IconImageSource = ImageManager.Queue_Fail;
            Children[3].IconImageSource = ImageManager.Queue_Skip;

            CurrentPageChanged += TransferPage_CurrentPageChanged;

            BindingContext = TransferViewModel.Instance();
            TransferViewModel.Instance().PropertyChanged += TransferViewModel_PropertyChanged;
            TransferManager.Instance().PropertyChanged += TransferManager_PropertyChanged;


            _startProcess.Text = Options.Lang[L.LB_StartProcess];
            _stopProcess.Text = Options.Lang[L.LB_StopProcess];
            _clear.Text = Options.Lang[L.LB_TransferClear];

            _startProcess.Command = new Command(StartProcess);
            _stopProcess.Command = new Command(StopProcess);
            _clear.Command = new Command(Clear);

            // Called here so the button and title match the current state before any event fires.
            SetButtonMore();
            SetTitle();
        }

        private void TransferManager_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Reacts only while the queue tab is shown, because the other tabs keep the button
            // hidden.
            if (e.PropertyName == "IsActive" && CurrentPage is QueuedFilePage)
            {
                SetButtonMore();
            }
        }

        private void StartProcess()
        {
            TransferManager.Instance().StartProcess();
        }

        private void StopProcess()
        {
            TransferManager.Instance().StopProcess(false);
        }

        private void Clear()
        {
            TransferManager.Instance().StopAndRemoveAll();
        }        

        private void SetButtonMore()
        {
            // For example, with QueueCount 0 the button hides and the method returns before any
            // menu is built. With 3 queued and an active manager, it shows Stop and Clear.
            if (TransferViewModel.Instance().QueueCount > 0)
            {
                buttonMore.IsVisible = true;
            }
            else
            {
                buttonMore.IsVisible = false;
                return;
            }

            if (TransferManager.Instance().IsActive)
            {
                var source = new List<MenuItem> { _stopProcess, _clear };
                buttonMore.Items = source;
                // Both branches use 110, the height for a two-item menu.
                buttonMore.ItemsContainerHeight = 110;
            }                
            else
            {
                var source = new List<MenuItem> { _startProcess, _clear };
                buttonMore.Items = source;
                buttonMore.ItemsContainerHeight = 110;
            }
        }

        private void TransferViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "QueueCount" && CurrentPage is QueuedFilePage)
            {
                SetButtonMore();
            }
        }        

        private void TransferPage_CurrentPageChanged(object sender, EventArgs e)
        {
            if (CurrentPage is QueuedFilePage)
            {
                SetButtonMore();
            }
            else
            {
                // Leaving the queue tab hides the button even when the queue is not empty.
                buttonMore.IsVisible = false;
            }
                

            SetTitle();
        }

        private void SetTitle()
        {

            // If the current page matches none of these types, the title is left as it was.
            if (CurrentPage is QueuedFilePage)
                labelTitle.Text = Options.Lang[L.LB_FileQueue];
            else if(CurrentPage is SuccessfulTransferPage)
                labelTitle.Text = Options.Lang[L.LB_Success];
            else if (CurrentPage is FailedTransferPage)
                labelTitle.Text = Options.Lang[L.LB_Fail];
            else if (CurrentPage is SkippedTransferPage)
                labelTitle.Text = Options.Lang[L.LB_Skip];

        }

        public void SetLanguage()
        {
            // This generic title stays only when SetTitle finds none of the four known page types.
            // Otherwise SetTitle overwrites it at once.
            labelTitle.Text = Options.Lang[L.LB_FileTransferManager];
            SetTitle();

            _startProcess.Text = Options.Lang[L.LB_StartProcess];
            _stopProcess.Text = Options.Lang[L.LB_StopProcess];
            _clear.Text = Options.Lang[L.LB_TransferClear];
        }

        protected override bool OnBackButtonPressed()
        {
            App.SetActivePage(PageType.Server);
            // Returning true marks the back press as handled, so the default back behaviour does
            // not run.
            return true;
        }
    }
}
