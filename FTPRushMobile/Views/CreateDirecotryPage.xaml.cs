/*
 * Shows a modal popup asking for a new directory name and returns the answer as a task. GetDirName
 * builds the page, whose constructor replaces the static completion source, pushes it and awaits
 * that source. Done completes it with the entry text; Cancel and the back button complete it with
 * null.
 */
using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Xaml;

using FTPRushCore.Settings;
using Plugin.Badge.Abstractions;


namespace FTPRushMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CreateDirecotryPage : PopupPage
    {
        static TaskCompletionSource<string> tcs = null;
        /// <summary>
        /// Set by the first close path so later taps return early, because a second SetResult on
        /// the same source throws.
        /// </summary>
        bool _closing;

        public CreateDirecotryPage()
        {
            InitializeComponent();

            // Background taps are off so the popup closes only through the handlers below, each
            // completing the awaited task.
            this.CloseWhenBackgroundIsClicked = false;

            tcs = new TaskCompletionSource<string>();


            this.ButtonOK.Text = Options.Lang[L.Done];
            this.ButtonCancel.Text = Options.Lang[L.Cancel];
            this.labelCreateDir.Text = Options.Lang[L.NewDirectory];

            

        }

        public async void OnCancelClicked(object sender, EventArgs args)
        {
            if (_closing)
                return;
            _closing = true;
            await PopupNavigation.Instance.PopAsync();
            tcs.SetResult(null);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // auto show keyboard
            this.DirNameEntry.Focus();
        }


        public async void OnDoneClicked(object sender, EventArgs args)
        {
            if (_closing)
                return;
            _closing = true;
            await PopupNavigation.Instance.PopAsync();
            tcs.SetResult(DirNameEntry.Text);
        }

        protected override bool OnBackButtonPressed()
        {
            if (_closing)
                return true;
            _closing = true;
            // Not awaited because this override returns synchronously; returning true marks the
            // back press as handled.
            PopupNavigation.Instance.PopAsync();
            tcs.SetResult(null);
            return true;
        }


        public static async Task<string> GetDirName()
        {
            var page = new CreateDirecotryPage();

            await PopupNavigation.Instance.PushAsync(page);

            return await tcs.Task;

        }
    }
}
