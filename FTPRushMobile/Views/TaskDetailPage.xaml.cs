/*
 * Shows one transfer item's details in a popup. The constructor binds the item to the page and
 * fills the captions from the current language table. The static helper pushes the page onto the
 * popup stack. The close handler pops the topmost popup from the shared popup stack.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Extensions;
using FTPRushCore.Models;

namespace FTPRushMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TaskDetailPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        public TaskDetailPage(TransferItem transferItem)
        {
            // This must run before the caption assignments below, because it creates the named
            // labels and button they set.
            InitializeComponent();
            BindingContext = transferItem;
            ButtonClose.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Close];
            labelSource.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Source];
            labelTarget.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Target];
            labelSize.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Size];
            labelSpeed.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Speed];
        }

        /// <summary>
        /// The push task is discarded, so callers cannot await the popup appearing.
        /// </summary>
        public static void ShowTaskDetail(INavigation navigation, TransferItem transferItem) =>
            navigation.PushPopupAsync(new TaskDetailPage(transferItem));

        /// <summary>
        /// This pops whatever popup is on top of the global stack, which is this page only while
        /// nothing else has been pushed above it.
        /// </summary>
        async void OnClose(object sender, EventArgs e) =>    
			await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
    }
}
