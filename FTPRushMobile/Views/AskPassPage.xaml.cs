/*
 * Shows a popup asking for a server's login and hands the entered values back to an awaiting
 * caller. GetAskRet builds the page, which replaces the shared static completion source, then
 * pushes the popup and awaits that source. OnClose and the Android Back button each pop the popup
 * and complete the source. They return a username/password pair on OK, or a pair of nulls
 * otherwise.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using FTPRushCore.Settings;
using FTPRushCore.Models;
using Rg.Plugins.Popup.Services;

namespace FTPRushMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AskPassPage : PopupPage
    {
        /// <summary>
        /// Static, so every new page replaces the source that GetAskRet awaits, and only the latest
        /// page's result reaches a caller.
        /// </summary>
        private static TaskCompletionSource<Tuple<string, string>> tcs;
        private Server m_Server;
        /// <summary>
        /// Set by the first close path; later taps or Back presses return early, since SetResult on
        /// an already completed source throws.
        /// </summary>
        private bool m_Closing;

        public string PassWord { get; set; }
        public string UserName { get; set; }

        public AskPassPage(Server server)
        {
            InitializeComponent();

            tcs = new TaskCompletionSource<Tuple<string, string>>();
            CloseWhenBackgroundIsClicked = false;

            labelInput.Text = Options.Lang[L.ENTER_LOGIN_INFO];
            labelTitle.Text = server.Host;
            labelUser.Text = Options.Lang[L.USERNAME] + ":";
            labelPass.Text = Options.Lang[L.PASSWORD] + ":";
            ButtonOK.Text = Options.Lang[L.OK];
            ButtonCancel.Text = Options.Lang[L.CANCEL];

            // With no stored username the user types one; otherwise the stored one is shown
            // read-only.
            if (String.IsNullOrEmpty(server.Username))
            {
                entryUser.IsEnabled = true;
                labelUser.IsEnabled = true;
            }
            else
            {
                entryUser.Text = server.Username;
                entryUser.IsEnabled = false;
                labelUser.IsEnabled = false;
            }

            CheckBoxAlways.IsChecked = true;
            CheckBoxAlways.Text = Options.Lang[L.REMEMBER];
            m_Server = server;
        }

        async void OnClose(object sender, EventArgs e)
        {
            if (m_Closing)
            {
                return;
            }
            m_Closing = true;
            await PopupNavigation.Instance.PopAsync(true);
            Tuple<string, string> retVal;
            if (sender == ButtonOK)
            {
                UserName = entryUser.Text;
                PassWord = entryPass.Text;
                retVal = Tuple.Create(entryUser.Text, entryPass.Text);

                // to save login/pass to connect next time without asking password
                m_Server.RememberAskPass = CheckBoxAlways.IsChecked;
            }
            else
            {
                // Any sender other than ButtonOK counts as cancel and yields (null, null).
                retVal = Tuple.Create(default(string), default(string));
            }
            tcs.SetResult(retVal);
        }

        // For Android hardware Back button
        protected override bool OnBackButtonPressed()
        {
            if (m_Closing)
            {
                return true;
            }
            m_Closing = true;
            // Not awaited, so the result is set at once while the popup animates out.
            PopupNavigation.Instance.PopAsync(true);

            var result = Tuple.Create(default(string), default(string));
            tcs.SetResult(result);
            // Returning true suppresses the default back navigation.
            return true;
        }

        public static async Task<Tuple<string, string>> GetAskRet(Server server)
        {
            var newPage = new AskPassPage(server);
            await PopupNavigation.Instance.PushAsync(newPage, true);
            // Resolves only when a close path calls SetResult.
            return await tcs.Task;
        }
    }
}
