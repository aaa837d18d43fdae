using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.ViewModels;
using FTPRushMobile.ViewModels;
using FTPRushMobile.Views;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace FTPRushMobile
{
    /// <summary>
    /// The root page's tabs, in their order
    /// </summary>
    public enum PageType
    {
        Server,
        First,
        Second,
        Transfer,
        Setting
    }

    public class App : Application
    {
        public static RootPage m_rootPage;

        public App()
        {
            // the core asks the app through this; it must be set before the core loads its settings and sites
            Rush.GuiHelper = new GuiHelper();
            MainPage = m_rootPage = new RootPage();
        }

        /// <summary>
        /// The page of a tab; null while the root page is still being built
        /// </summary>
        public static Page GetPage(PageType pageType)
        {
            return m_rootPage?.GetPage((int)pageType);
        }

        public static void SetActivePage(PageType pageType)
        {
            m_rootPage.NavigateAsync((int)pageType);
        }

        /// <summary>
        /// Log a server in through a file tab that shows a server, and bring that tab forward
        /// </summary>
        public static async Task LoginServer(Server server)
        {
            PageType pageType = PageType.First;
            // The first tab takes the login unless it shows local files while the second already
            // shows a server; then the second tab takes it.
            if (((FileView)GetPage(PageType.First)).IsLocalMode() && !((FileView)GetPage(PageType.Second)).IsLocalMode())
            {
                pageType = PageType.Second;
            }

            FileView fileView = (FileView)GetPage(pageType);
            // The tab is switched to its remote view before it is brought forward and before the
            // login is awaited.
            fileView.SwitchToRemote();
            SetActivePage(pageType);
            await fileView.LoginServer(server);
        }

        public void LoadServerItems(ServersViewModel viewModel)
        {
            // Only site entries that hold a server are listed; other entries stay in the site tree
            // untouched.
            foreach (SiteItem site in SiteManager.SiteSetting.SitesItem.Children.Where(s => s.Server != null))
            {
                viewModel.Items.Add(site.Server);
            }
        }

        public Task SaveServerItems(ServersViewModel viewModel)
        {
            // Entries without a server are kept and come first, and every server entry is rebuilt
            // from the view model's list in its order. A server removed from that list is dropped
            // from the saved sites.
            SiteManager.SiteSetting.SitesItem.Children = SiteManager.SiteSetting.SitesItem.Children.Where(s => s.Server == null)
                .Concat(viewModel.Items.Select(server => new SiteItem { Name = server.Name, Server = server })).ToList();
            // Saving runs synchronously, so the returned task is already complete.
            SiteManager.Save();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Refresh the file tabs that show the server
        /// </summary>
        public async Task RefreshFileList(Server server)
        {
            foreach (FileViewModel viewModel in GetFileViewModels(server))
            {
                await viewModel.Refresh();
            }
        }

        /// <summary>
        /// Searches both file tabs and both their local and remote view models. It yields every
        /// connected one whose server matches, so a server open in two places gives two results.
        /// </summary>
        public static IEnumerable<FileViewModel> GetFileViewModels(Server server)
        {
            foreach (PageType pageType in new[] { PageType.First, PageType.Second })
            {
                FileView fileView = (FileView)GetPage(pageType);
                foreach (FileViewModel viewModel in new[] { fileView.GetLocalViewModel(), fileView.GetRemoteViewModel() })
                {
                    if (viewModel.IsConnected && viewModel.Server.IsSameServer(server))
                    {
                        yield return viewModel;
                    }
                }
            }
        }

        /// <summary>
        /// Files shared to the app from another app (Android's share intent): choose where they go
        /// </summary>
        public async Task ShareFiles(List<string> files)
        {
            await PopupNavigation.Instance.PushAsync(new SelectShareTargetView(files));
        }
    }
}
