/*
 * Builds the app's five-tab shell, with each tab a navigation page wrapping the servers page, two
 * file views, the transfer page and the settings page. The order in which the constructor adds
 * them fixes the Children indexes 0 to 4, and GetPage, SetPageText, NavigateAsync and the mode
 * setters all rely on those indexes. The two file tabs, at indexes 1 and 2, can each show local or
 * remote files. The mode setters change those tabs' icons and titles, and number the titles when
 * both tabs share a mode. A 500 ms timer posts transfer speed refreshes to the UI thread, and a
 * static log event forwards error entries for reporting.
 */
using FTPRushCore;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushMobile.ViewModels;
using FTPRushMobile.Views;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using System;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

namespace FTPRushMobile.Views
{
    /// <summary>
    /// This root page is a tabbed page that contains the servers tab, two file tabs (each local or remote),
    /// the transfer tab and the setting tab.
    /// </summary>
    public class RootPage: Xamarin.Forms.TabbedPage
    {
        /// <summary>
        /// Direct references to the content pages, kept so SetLanguage can reach each one without
        /// going through Children.
        /// </summary>
        ServersPage m_PageServer;
        FileView m_FileViewFirst;
        FileView m_FileViewSecond;
        TransferPage m_PageTransfer;
        SettingPage m_PageSettting;

        /// <summary>
        /// Navigation wrappers kept so their tab titles can be reset when the language changes.
        /// </summary>
        TitleViewNavigationPage m_navServer;
        TitleViewNavigationPage m_navFirst;
        TitleViewNavigationPage m_navSecond;
        TitleViewNavigationPage m_navTransfer;
        TitleViewNavigationPage m_navSetting;

        //schedu timer
        System.Timers.Timer _updateTimer = new System.Timers.Timer(500);

        /// <summary>
        /// Children order here is 0 servers, 1 first file view, 2 second file view, 3 transfers, 4
        /// settings.
        /// </summary>
        public RootPage()
        {
            // First server page
            m_PageServer = new ServersPage();
            m_navServer = new TitleViewNavigationPage(m_PageServer)
            {
                IconImageSource = ImageSource.FromResource("FTPRushMobile.Images.site.png", null),
                Title = FTPRushCore.Settings.Options.Lang[L.SEVER_URL]
            };
            this.Children.Add(m_navServer);

            // Then first file page (remote)
            m_FileViewFirst = new FileView(true);
            m_navFirst = new TitleViewNavigationPage(m_FileViewFirst)
            {
                IconImageSource = ImageSource.FromResource("FTPRushMobile.Images.server.png", null),
                Title = FTPRushCore.Settings.Options.Lang[L.REMOTE]
            };
            this.Children.Add(m_navFirst);

            // Then second file page (local)
            m_FileViewSecond = new FileView(false);
            m_navSecond = new TitleViewNavigationPage(m_FileViewSecond)
            {
                IconImageSource = ImageSource.FromResource("FTPRushMobile.Images.local.png", null),
                Title = FTPRushCore.Settings.Options.Lang[L.LOCAL]
            };
            this.Children.Add(m_navSecond);

            // Then transfer page
            m_PageTransfer = new TransferPage();
            m_navTransfer = new TitleViewNavigationPage(m_PageTransfer)
            {
                IconImageSource = ImageSource.FromResource("FTPRushMobile.Images.transfer.png", null),
                Title = FTPRushCore.Settings.Options.Lang[L.TAB_TRANSFER]
            };
            this.Children.Add(m_navTransfer);

            // Then setting page
            m_PageSettting = new SettingPage();
            m_navSetting = new TitleViewNavigationPage(m_PageSettting)
            {
                IconImageSource = ImageSource.FromResource("FTPRushMobile.Images.about.png", null),
                Title = FTPRushCore.Settings.Options.Lang[L.GS_ABOUT]
            };
            this.Children.Add(m_navSetting);

            //set page mode
            m_FileViewFirst.SetLocalMode(false);
            // Puts the first file tab in remote mode and the second in local mode, matching the
            // titles and icons given to their tabs above.
            m_FileViewSecond.SetLocalMode(true);

            this.BarBackgroundColor = Xamarin.Forms.Color.FromHex("F5F5F5");
            // These platform-specific settings take effect only on Android, where they put the tab
            // bar at the bottom.
            this.On<Xamarin.Forms.PlatformConfiguration.Android>().SetToolbarPlacement(Xamarin.Forms.PlatformConfiguration.AndroidSpecific.ToolbarPlacement.Bottom);
            this.On<Xamarin.Forms.PlatformConfiguration.Android>().SetBarSelectedItemColor(Xamarin.Forms.Color.FromHex("007fff"));
            this.On<Xamarin.Forms.PlatformConfiguration.Android>().SetBarItemColor(Xamarin.Forms.Color.Gray);

            this.Effects.Add(new NoShiftEffect());
            this.Effects.Add(new TintColorEffect());

            //定时刷新界面信息
            _updateTimer.Elapsed += OnUpdateTimerEvent;
            // Starts the timer, which repeats every 500 ms because AutoReset defaults to true.
            // Elapsed is raised on a thread-pool thread, not the UI thread.
            _updateTimer.Enabled = true;

            // add log  events
            FTPRushCore.Rush.logevent += OnLog;
        }

        /// <summary>
        /// Subscribed to the static Rush.logevent in the constructor, and never unsubscribed in
        /// this class.
        /// </summary>
        async void OnLog(object sender, LogEventArgs logEventArgs)
        {
            // Only Error-level entries are reported, and of those only ones whose LogType does not
            // begin with "[T]". An Info entry, or an error with LogType "[T]x", is ignored.
            if (logEventArgs.LogLevel == LogLevel.Error && !logEventArgs.LogType.StartsWith("[T]"))
            {
                // report the error.
                FTPRushCore.Rush.ReportError(logEventArgs.LogMsg);
            }
        }

        //刷新界面信息
        private void OnUpdateTimerEvent(Object source, ElapsedEventArgs e)
        {

            // Posts the refresh to the main thread, so RefreshSpeed never runs on the timer's pool
            // thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                //刷新状态信息
                TransferManager.Instance().RefreshSpeed();
            });
        }

        public Page GetPage(int id)
        {
            // Returns the content page inside the tab at id. An id outside 0 to 4 makes Children
            // throw ArgumentOutOfRangeException.
            return (this.Children[id] as NavigationPage).RootPage;
        }

        /// <summary>
        /// Re-texts every child page, then rebuilds the tab titles. The file tab titles go through
        /// the mode setters because the right text depends on each tab's current mode.
        /// </summary>
        public void SetLanguage()
        {
            m_PageServer.SetLanguage();
            m_PageTransfer.SetLanguage();
            m_PageSettting.SetLanguage();

            m_FileViewFirst.SetLanguage();
            m_FileViewSecond.SetLanguage();

            m_navServer.Title = FTPRushCore.Settings.Options.Lang[L.SEVER_URL];
            //Fix ios ui issue
            if ((GetPage(1) as FileView).IsLocalMode())
                SetFirstPageMode(true);
            else
                SetFirstPageMode(false);


            // The order of these two calls matters. With both tabs local and a new language, the
            // first call compares against tab 2's old-language title, so it finds no match and
            // sets tab 1 to "Local" and tab 2 to "Remote". This call then sees tab 1 equal to the
            // new "Local" text and numbers both tabs "Local 1" and "Local 2".
            if ((GetPage(2) as FileView).IsLocalMode())
                SetSecondPageMode(true);
            else
                SetSecondPageMode(false);

            m_navTransfer.Title = FTPRushCore.Settings.Options.Lang[L.TAB_TRANSFER];
            m_navSetting.Title = FTPRushCore.Settings.Options.Lang[L.GS_ABOUT];
        }

        /// <summary>
        /// Sets the title of the tab at id directly, without any of the numbering logic.
        /// </summary>
        public void SetPageText(int id, string text)
        {
            this.Children[id].Title = text;
        }

        public void LoadServerItems()
        {
            (GetPage(0) as ServersPage).LoadServerItems();

        }

        /// <summary>
        /// Detects the other tab's mode only by comparing its title with the plain localized
        /// string. A numbered title such as "Local 2" therefore counts as no match.
        /// </summary>
        public void SetFirstPageMode(bool blocal)
        {
            if (blocal)
            {
                this.Children[1].IconImageSource = ImageSource.FromResource("FTPRushMobile.Images.local.png", null);
                //ui issue, if first and second is same, then number both
                if (this.Children[2].Title == FTPRushCore.Settings.Options.Lang[L.LOCAL])
                {
                    // Both tabs local: for example, the titles become "Local 1" and "Local 2".
                    this.Children[1].Title = FTPRushCore.Settings.Options.Lang[L.LOCAL] + " 1";
                    this.Children[2].Title = FTPRushCore.Settings.Options.Lang[L.LOCAL] + " 2";
                }
                else
                {
                    // The other tab is taken to be remote and is written unnumbered, which clears
                    // a leftover " 2" suffix. For example, tab 2 titled "Remote 2" becomes
                    // "Remote".
                    this.Children[1].Title = FTPRushCore.Settings.Options.Lang[L.LOCAL];
                    this.Children[2].Title = FTPRushCore.Settings.Options.Lang[L.REMOTE];
                }
            }
            else
            {
                this.Children[1].IconImageSource = ImageSource.FromResource("FTPRushMobile.Images.server.png", null);
                //ui issue
                if (this.Children[2].Title == FTPRushCore.Settings.Options.Lang[L.REMOTE])
                {
                    // Both tabs remote: the titles become "Remote 1" and "Remote 2".
                    this.Children[1].Title = FTPRushCore.Settings.Options.Lang[L.REMOTE] + " 1";
                    this.Children[2].Title = FTPRushCore.Settings.Options.Lang[L.REMOTE] + " 2";
                }
                else
                {
                    this.Children[1].Title = FTPRushCore.Settings.Options.Lang[L.REMOTE];
                    this.Children[2].Title = FTPRushCore.Settings.Options.Lang[L.LOCAL];
                }
            }
        }
        /// <summary>
        /// Mirror of SetFirstPageMode that changes tab 2's icon and checks tab 1's title. Both
        /// titles are still rewritten, so a pair numbered earlier reverts to plain text when the
        /// modes differ.
        /// </summary>
        public void SetSecondPageMode(bool blocal)
        {
            if (blocal)
            {
                this.Children[2].IconImageSource = ImageSource.FromResource("FTPRushMobile.Images.local.png", null);

                //ui issue, if first and second is same, then number both
                if (this.Children[1].Title == FTPRushCore.Settings.Options.Lang[L.LOCAL])
                {
                    this.Children[1].Title = FTPRushCore.Settings.Options.Lang[L.LOCAL] + " 1";
                    this.Children[2].Title = FTPRushCore.Settings.Options.Lang[L.LOCAL] + " 2";
                }
                else
                {
                    // Tab 1 is assumed to be remote here, so its title is reset to the plain
                    // remote text.
                    this.Children[1].Title = FTPRushCore.Settings.Options.Lang[L.REMOTE];
                    this.Children[2].Title = FTPRushCore.Settings.Options.Lang[L.LOCAL];
                }
            }
            else
            {
                this.Children[2].IconImageSource = ImageSource.FromResource("FTPRushMobile.Images.server.png", null);

                //ui issue
                if (this.Children[1].Title == FTPRushCore.Settings.Options.Lang[L.REMOTE])
                {
                    this.Children[1].Title = FTPRushCore.Settings.Options.Lang[L.REMOTE] + " 1";
                    this.Children[2].Title = FTPRushCore.Settings.Options.Lang[L.REMOTE] + " 2";
                }
                else
                {
                    // Switching tab 2 to remote while tab 1's title is not the plain remote text
                    // leaves tab 1 labelled local.
                    this.Children[1].Title = FTPRushCore.Settings.Options.Lang[L.LOCAL];
                    this.Children[2].Title = FTPRushCore.Settings.Options.Lang[L.REMOTE];
                }
            }
        }
        /// <summary>
        /// Switches the selected tab to the one at index id. The method contains no await, so the
        /// returned task is already complete when it returns.
        /// </summary>
        public async Task NavigateAsync(int id)
        {
            this.CurrentPage = this.Children[id];
        }
    }
}
