/*
 * Shows a popup where the user types an integer and hands that number back to an awaiting caller.
 * GetNumber pushes the page and then awaits a static completion source, which the constructor
 * creates. OK parses the entry. Cancel and the back button return the starting number. The
 * _closing flag lets only the first of these close the popup and set the result.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FTPRushCore.Settings;
using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;

namespace FTPRushMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingNumberPage : PopupPage
    {
        /// <summary>
        /// Static so GetNumber can reach the source created by the page it just built; each new
        /// page replaces it.
        /// </summary>
        private static TaskCompletionSource<int> tcs;
        int _oldNumber;
        /// <summary>
        /// Set by whichever close path runs first, so later taps or back presses return early
        /// instead of popping or setting the result again.
        /// </summary>
        bool _closing;
        public SettingNumberPage(string label, int number)
        {
            InitializeComponent();

            labelNumber.Text = label;
            entryNumber.Text = number.ToString();
            ButtonOK.Text = Options.Lang[L.bt_OK];
            ButtonCancel.Text = Options.Lang[L.bt_Cancel];
            _oldNumber = number;

            tcs = new TaskCompletionSource<int>();
        }

        public async void OnDoneClicked(object sender, EventArgs args)
        {
            if (_closing)
                return;
            _closing = true;
            await PopupNavigation.Instance.PopAsync();
            try
            {
                // Empty or non-numeric text such as "12a" throws here, and the catch returns the
                // starting number.
                int result = int.Parse(entryNumber.Text);
                tcs.SetResult(result);
            }
            catch(Exception ex)
            {
                tcs.SetResult(_oldNumber);
            }
        }

        public async void OnCancelClicked(object sender, EventArgs args)
        {
            if (_closing)
                return;
            _closing = true;
            await PopupNavigation.Instance.PopAsync();
            tcs.SetResult(_oldNumber);
        }

        public static async Task<int> GetNumber(string label, int number)
        {
            SettingNumberPage page = new SettingNumberPage(label, number);

            await PopupNavigation.Instance.PushAsync(page);
            // This finishes when OK, cancel or back sets the result, not when the push completes.
            return await tcs.Task;
        }

        protected override bool OnBackButtonPressed()
        {
            if (_closing)
                return true;
            _closing = true;
            PopupNavigation.Instance.PopAsync();
            tcs.SetResult(_oldNumber);
            // Returning true stops the default back handling, because the popup is already closed
            // above.
            return true;
        }
    }
}
