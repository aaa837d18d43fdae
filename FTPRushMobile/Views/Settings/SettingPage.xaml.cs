/*
 * Shows and edits the app's connection, transfer, interface and FTP settings on one page, backed
 * by the shared Options.Setting object. The constructor fills captions through SetLanguage and
 * current values through LoadValue. Every edit handler writes one field into Options.Setting,
 * calls Options.Save, then calls LoadValue to redraw the cells from the stored values. Numeric
 * cells ask for a new number through SettingNumberPage.GetNumber and skip saving when it is
 * unchanged, while switch cells copy their On state straight across. A static field keeps the most
 * recently constructed page so other code can reach it through Instance.
 */
using Rg.Plugins.Popup.Extensions;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRushMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingPage : ContentPage
    {
        /// <summary>
        /// Holds the last constructed page; it stays null until a page has been built, and a later
        /// construction replaces the earlier one.
        /// </summary>
        public static SettingPage m_instance;

        /// <summary>
        /// Returns m_instance as is, so callers get null before any page exists.
        /// </summary>
        public static SettingPage Instance()
        {
            return m_instance;
        }

        public SettingPage()
        {
            // InitializeComponent has to run first because it creates the named cells and labels
            // that SetLanguage and LoadValue write to.
            InitializeComponent();
            SetLanguage();
            LoadValue();

            // Assigned only after captions and values are filled, so Instance never hands out a
            // page from this constructor with empty cells.
            m_instance = this;
        }

        /// <summary>
        /// Returning true tells Xamarin.Forms the back press is handled, so the default navigation
        /// does not happen; instead App is asked to make the Server page active.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            App.SetActivePage(PageType.Server);
            return true;
        }

        /// <summary>
        /// The number prompt is titled with the localized caption and seeded with the current
        /// timeout; the other numeric handlers follow the same pattern with their own field.
        /// </summary>
        async void TimeOut_Tapped(object sender, EventArgs e)
        {
            int nNewValue = await SettingNumberPage.GetNumber(FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Connection_Timeout], FTPRushCore.Settings.Options.Setting.ConnectionTimeOut);

            // An unchanged number, for example 30 entered when the timeout is already 30, returns
            // here with no save and no redraw; entering 45 instead stores 45, saves, and LoadValue
            // shows "45".
            if (FTPRushCore.Settings.Options.Setting.ConnectionTimeOut == nNewValue)
            {
                return;
            }

            // The field is set before Save so the saved state includes the new value.
            FTPRushCore.Settings.Options.Setting.ConnectionTimeOut = nNewValue;
            FTPRushCore.Settings.Options.Save();
            LoadValue();
        }

        /// <summary>
        /// Edits DataConnectionTimeOut, titled with the DateConnection_Timeout caption key as it
        /// stands in L.
        /// </summary>
        async void DataTimeOut_Tapped(object sender, EventArgs e)
        {
            int nNewValue = await SettingNumberPage.GetNumber(FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.DateConnection_Timeout], FTPRushCore.Settings.Options.Setting.DataConnectionTimeOut);

            if (FTPRushCore.Settings.Options.Setting.DataConnectionTimeOut == nNewValue)
            {
                return;
            }

            FTPRushCore.Settings.Options.Setting.DataConnectionTimeOut = nNewValue;
            FTPRushCore.Settings.Options.Save();
            LoadValue();
        }

        /// <summary>
        /// Edits ConnectionRetryNum; equal input returns early exactly as in the timeout handler.
        /// </summary>
        async void MaxRetry_Tapped(object sender, EventArgs e)
        {
            int nNewValue = await SettingNumberPage.GetNumber(FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Connection_MaxRetry], FTPRushCore.Settings.Options.Setting.ConnectionRetryNum);

            if (FTPRushCore.Settings.Options.Setting.ConnectionRetryNum == nNewValue)
            {
                return;
            }

            FTPRushCore.Settings.Options.Setting.ConnectionRetryNum = nNewValue;
            FTPRushCore.Settings.Options.Save();
            LoadValue();
        }

        /// <summary>
        /// Edits ConnectionDelay through the same prompt, compare, save and redraw sequence.
        /// </summary>
        async void DelayTime_Tapped(object sender, EventArgs e)
        {
            int nNewValue = await SettingNumberPage.GetNumber(FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Connection_DelayTime], FTPRushCore.Settings.Options.Setting.ConnectionDelay);

            if (FTPRushCore.Settings.Options.Setting.ConnectionDelay == nNewValue)
            {
                return;
            }

            FTPRushCore.Settings.Options.Setting.ConnectionDelay = nNewValue;
            FTPRushCore.Settings.Options.Save();
            LoadValue();
        }

        /// <summary>
        /// Edits TransferMaxNum, the value shown in the Transfer section's first cell.
        /// </summary>
        async void MaxTransfer_Tapped(object sender, EventArgs e)
        {
            int nNewValue = await SettingNumberPage.GetNumber(FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Transfer_MaxTransfers], FTPRushCore.Settings.Options.Setting.TransferMaxNum);

            if (FTPRushCore.Settings.Options.Setting.TransferMaxNum == nNewValue)
            {
                return;
            }

            FTPRushCore.Settings.Options.Setting.TransferMaxNum = nNewValue;
            FTPRushCore.Settings.Options.Save();
            LoadValue();
        }

        /// <summary>
        /// Each of the three speed-limit handlers edits its own field; they share no state beyond
        /// Options.Setting.
        /// </summary>
        async void ServerToLocalSpeed_Tapped(object sender, EventArgs e)
        {
            int nNewValue = await SettingNumberPage.GetNumber(FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Transfer_ServertoLocal], FTPRushCore.Settings.Options.Setting.ServerToLocalSpeedLimit);

            if (FTPRushCore.Settings.Options.Setting.ServerToLocalSpeedLimit == nNewValue)
            {
                return;
            }

            FTPRushCore.Settings.Options.Setting.ServerToLocalSpeedLimit = nNewValue;
            FTPRushCore.Settings.Options.Save();
            LoadValue();
        }

        async void LocalToServerSpeed_Tapped(object sender, EventArgs e)
        {
            int nNewValue = await SettingNumberPage.GetNumber(FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Transfer_LocaltoServer], FTPRushCore.Settings.Options.Setting.LocalToServerSpeedLimit);

            if (FTPRushCore.Settings.Options.Setting.LocalToServerSpeedLimit == nNewValue)
            {
                return;
            }

            FTPRushCore.Settings.Options.Setting.LocalToServerSpeedLimit = nNewValue;
            FTPRushCore.Settings.Options.Save();
            LoadValue();
        }

        async void ServerToServerSpeed_Tapped(object sender, EventArgs e)
        {
            int nNewValue = await SettingNumberPage.GetNumber(FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Transfer_ServertoServer], FTPRushCore.Settings.Options.Setting.ServerToServerSpeedLimit);

            if (FTPRushCore.Settings.Options.Setting.ServerToServerSpeedLimit == nNewValue)
            {
                return;
            }

            FTPRushCore.Settings.Options.Setting.ServerToServerSpeedLimit = nNewValue;
            FTPRushCore.Settings.Options.Save();
            LoadValue();
        }

        /// <summary>
        /// Copies the cell's On state into SSLOnData and saves; LoadValue then writes that same
        /// value back to the cell.
        /// </summary>
        async void SSLData_Tapped(object sender, EventArgs e)
        {
            FTPRushCore.Settings.Options.Setting.SSLOnData = CellSSLData.On;
            FTPRushCore.Settings.Options.Save();
            LoadValue();
        }

        /// <summary>
        /// Same as the SSL switch, for DirectFXP.
        /// </summary>
        async void DirectFXP_Tapped(object sender, EventArgs e)
        {
            FTPRushCore.Settings.Options.Setting.DirectFXP = CellDirectFXP.On;
            FTPRushCore.Settings.Options.Save();
            LoadValue();
        }

        /// <summary>
        /// Same as the SSL switch, for SSLOnFXP.
        /// </summary>
        async void SSLFXP_Tapped(object sender, EventArgs e)
        {
            FTPRushCore.Settings.Options.Setting.SSLOnFXP = CellSSLFXP.On;
            FTPRushCore.Settings.Options.Save();
            LoadValue();
        }

        /// <summary>
        /// The popup is pushed through the Rg.Plugins.Popup navigation extension without awaiting,
        /// so the handler returns at once; this page's captions are not refreshed here.
        /// </summary>
        void Language_Tapped(object sender, EventArgs e)
        {
            var popup = new SettingLanguagePage();
            base.Navigation.PushPopupAsync(popup);
        }

        /// <summary>
        /// Opens the action choice popup the same way; the action cell's caption is only updated
        /// when LoadValue runs again.
        /// </summary>
        void CellAction_Tapped(object sender, EventArgs e)
        {
            var popup = new SettingActionPage();
            base.Navigation.PushPopupAsync(popup);
        }

        /// <summary>
        /// Requires the application's main page to be a NavigationPage, since the as-cast yields
        /// null for any other page type.
        /// </summary>
        void Help_Tapped(object sender, EventArgs e)
        {
            (Application.Current.MainPage as NavigationPage).PushAsync(new HelpPage());
        }

        /// <summary>
        /// Hands a mailto URI to the platform, which passes it to the device's mail handler.
        /// </summary>
        void Contact_Tapped(object sender, EventArgs e)
        {
            Device.OpenUri(new Uri("mailto:support@jalsabex.com"));
        }

        /// <summary>
        /// Hands an https URI to the platform to open outside the app.
        /// </summary>
        void WebSite_Tapped(object sender, EventArgs e)
        {
            Device.OpenUri(new Uri("https://www.jalsabex.com"));
        }

        /// <summary>
        /// Rewrites every caption and section title from the current language table; Detail values
        /// are left alone, and the FTP section title is the fixed text FTP rather than a table
        /// lookup.
        /// </summary>
        public void SetLanguage()
        {
            labelTitle.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Setting_Title];

            this.SectionConnection.Title = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Setting_Connection];
            this.CellTimeOut.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Connection_Timeout];
            this.CellDataTimeOut.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.DateConnection_Timeout];
            this.CellMaxRetry.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Connection_MaxRetry];
            this.CellDelayTime.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Connection_DelayTime];
            this.SectionTransfer.Title = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Setting_Transfer];
            this.CellMaxTransfer.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Transfer_MaxTransfers];
            this.CellServerToLocalSpeed.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Transfer_ServertoLocal];
            this.CellLocalToServerSpeed.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Transfer_LocaltoServer];
            this.CellServerToServerSpeed.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Transfer_ServertoServer];
            this.SectionInterface.Title = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Setting_UserInterface];
            this.CellLanguage.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Language];
            this.CellAction.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Setting_DoubleClick];
            this.SectionFTP.Title = "FTP";
            this.CellSSLData.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.ConnectionFTP_ForceSSL];
            this.CellDirectFXP.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.ConnectionFTP_FXPDirect];
            this.CellSSLFXP.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.ConnectionFTP_FXPSSL];
            this.SectionHelp.Title = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Title_Help];
            this.CellVersion.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Version];
            this.CellWebSite.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.WebSite];
            this.CellSupport.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Support];
        }

        /// <summary>
        /// Redraws every Detail and switch state from Options.Setting; numbers are shown with
        /// ToString, and the language cell shows the raw Setting.Lang string instead of a
        /// translated name.
        /// </summary>
        public void LoadValue()
        {
            CellTimeOut.Detail = FTPRushCore.Settings.Options.Setting.ConnectionTimeOut.ToString();
            CellDataTimeOut.Detail = FTPRushCore.Settings.Options.Setting.DataConnectionTimeOut.ToString();
            CellMaxRetry.Detail = FTPRushCore.Settings.Options.Setting.ConnectionRetryNum.ToString();
            CellDelayTime.Detail = FTPRushCore.Settings.Options.Setting.ConnectionDelay.ToString();

            CellMaxTransfer.Detail = FTPRushCore.Settings.Options.Setting.TransferMaxNum.ToString();
            CellServerToLocalSpeed.Detail = FTPRushCore.Settings.Options.Setting.ServerToLocalSpeedLimit.ToString();
            CellLocalToServerSpeed.Detail = FTPRushCore.Settings.Options.Setting.LocalToServerSpeedLimit.ToString();
            CellServerToServerSpeed.Detail = FTPRushCore.Settings.Options.Setting.ServerToServerSpeedLimit.ToString();

            CellLanguage.Detail = FTPRushCore.Settings.Options.Setting.Lang;

            // Maps DefaultActionType to a caption: Ask shows the Setting_AutoDetect text, Open the
            // Setting_Download text, and any other value the Setting_Upload text; because these
            // come from the language table, LoadValue must also rerun after a language change.
            if (FTPRushCore.Settings.Options.Setting.DefaultActionType == FTPRushCore.Settings.ActionType.Ask)
            {
                CellAction.Detail = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Setting_AutoDetect];
            }
            else if (FTPRushCore.Settings.Options.Setting.DefaultActionType == FTPRushCore.Settings.ActionType.Open)
            {
                CellAction.Detail = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Setting_Download];
            }
            else
            {
                CellAction.Detail = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Setting_Upload];
            }

            CellSSLData.On = FTPRushCore.Settings.Options.Setting.SSLOnData;

            CellDirectFXP.On = FTPRushCore.Settings.Options.Setting.DirectFXP;
            CellSSLFXP.On = FTPRushCore.Settings.Options.Setting.SSLOnFXP;

            // The version detail is read again on every call rather than stored.
            CellVersion.Detail = FTPRushCore.Rush.GetFTPRushVersion();
        }
    }
}
