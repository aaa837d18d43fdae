/*
 * A popup bound to a FileViewModel that shows its current action. A static instance lets at most
 * one show at a time, and ShowAction does nothing while one is open. CloseAction clears the
 * instance before awaiting the removal, so a ShowAction that follows can open a new popup. It
 * removes the page only while that page is still on the popup stack.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using FTPRushCore.Settings;
using FTPRushCore.ViewModels;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Xaml;

namespace FTPRushMobile.Views
{
    /// <summary>
    /// Shows what a file tab is doing (connecting, listing, ...), with Cancel
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ActionPage : PopupPage
    {
        static ActionPage _instance;

        public ActionPage(FileViewModel viewModel)
        {
            InitializeComponent();
            // Tapping outside must not dismiss the popup; only CloseAction removes it.
            CloseWhenBackgroundIsClicked = false;
            BindingContext = viewModel;
            ButtonCancel.Text = Options.Lang[L.Cancel];
        }

        void OnCancelClicked(object sender, EventArgs e)
        {
            (BindingContext as FileViewModel).CancelCurrentAction();
        }

        protected override bool OnBackButtonPressed()
        {
            (BindingContext as FileViewModel).CancelCurrentAction();
            // Returning true consumes Back, so the popup stays until the action ends and
            // CloseAction removes it.
            return true;
        }

        public static async Task ShowAction(FileViewModel viewModel)
        {
            if (_instance != null)
                return;

            _instance = new ActionPage(viewModel);
            await PopupNavigation.Instance.PushAsync(_instance);
        }

        public static async Task CloseAction()
        {
            var page = _instance;
            _instance = null;
            if (page != null && PopupNavigation.Instance.PopupStack.Contains(page))
                await PopupNavigation.Instance.RemovePageAsync(page);
        }
    }
}
