/*
 * A popup that asks for a new name and returns it through a TaskCompletionSource. GetNewName
 * pushes the page and awaits that task. Done completes the task with the entry's text, while
 * Cancel and Back complete it with null.
 */
using System;
using System.Threading.Tasks;
using FTPRushCore.Settings;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRushMobile.Views
{
    /// <summary>
    /// Asks a new name for a file or dir; null when cancelled
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RenamePage : PopupPage
    {
        readonly TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
        /// <summary>
        /// Set by whichever close path runs first. A second tap then can't pop again or complete
        /// the task twice, and SetResult would throw on a task that is already done.
        /// </summary>
        bool _closing;

        public RenamePage(string oldName)
        {
            InitializeComponent();
            CloseWhenBackgroundIsClicked = false;

            labelRename.Text = Options.Lang[L.Rename] + " " + oldName;
            NameEntry.Text = oldName;
            ButtonOK.Text = Options.Lang[L.Done];
            ButtonCancel.Text = Options.Lang[L.Cancel];
        }

        async void OnDoneClicked(object sender, EventArgs args)
        {
            if (_closing)
                return;
            _closing = true;
            await PopupNavigation.Instance.PopAsync();
            // The result is set after the pop finishes, so the caller resumes with the popup
            // already gone.
            tcs.SetResult(NameEntry.Text);
        }

        async void OnCancelClicked(object sender, EventArgs args)
        {
            if (_closing)
                return;
            _closing = true;
            await PopupNavigation.Instance.PopAsync();
            tcs.SetResult(null);
        }

        protected override bool OnBackButtonPressed()
        {
            if (_closing)
                return true;
            _closing = true;
            // Not awaited because this override must return synchronously; the result is set while
            // the pop may still be running.
            PopupNavigation.Instance.PopAsync();
            tcs.SetResult(null);
            return true;
        }

        public static async Task<string> GetNewName(INavigation navigation, string oldName)
        {
            var page = new RenamePage(oldName);
            await navigation.PushPopupAsync(page);
            return await page.tcs.Task;
        }
    }
}
