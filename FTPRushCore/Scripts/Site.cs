/*
 * Script-level site management over SiteManager: loading, saving, importing and exporting the site
 * tree, plus adding, removing, looking up and connecting to servers by name. Every name-based
 * method first turns the name into a full site path through ProcessName before asking
 * SiteManager.SiteSetting.
 */
using FTPRushCore.Settings;
using FTPRushCore.Models;
using System.Threading.Tasks;

namespace FTPRushCore.Scripts
{
    public static class Site
    {
        public static void Load()
        {
            SiteManager.Load();
        }

        public static void Save()
        {
            SiteManager.Save();
        }

        public static void Import(string filename)
        {
            SiteManager.Import(filename);
        }

        public static void Export(string filename)
        {
            // The export setting takes the current root item before Export runs, so the exported
            // root is the one now in SiteSetting.
            SiteManager.SiteSettingExport.RootItem = SiteManager.SiteSetting.RootItem;
            SiteManager.Export(filename);
        }

        private static string ProcessName(string name)
        {
            // Names starting with the quick-connect name, with or without one leading slash, keep
            // their own path, and all others go under the sites root. Every leading and trailing
            // slash is trimmed, so "//a/b//" without the quick prefix becomes "/" + SitesName +
            // "/a/b". A null name throws at StartsWith.
            if (name.StartsWith(SiteManager.SiteSetting.QuickName) ||
                   name.StartsWith("/" + SiteManager.SiteSetting.QuickName))
            {
                name = name.TrimStart('/');
                name = name.TrimEnd('/');
                return "/" + name;
            }
            else
            {
                name = name.TrimStart('/');
                name = name.TrimEnd('/');
                return "/" + SiteManager.SiteSetting.SitesName + "/" + name;
            }
        }

        public static void Add(string name, Server server)
        {
            name = ProcessName(name);
            // AddServer reports a duplicate name by returning false, which is logged as an error
            // rather than thrown.
            if (SiteManager.SiteSetting.AddServer(name, server))
            {
                Log.Status("Server {0} added successfully", name);
            }
            else
            {
                Log.Error("Add server failed, server name already exists.");
            }
        }

        public static void Remove(string name)
        {
            name = ProcessName(name);
            if (SiteManager.SiteSetting.DeleteServer(name))
            {
                Log.Status("Server {0} removed successfully", name);
            }
            else
            {
                Log.Error("Remove server failed, can not find server.");
            }
        }

        public static Server GetServer(string name)
        {
            name = ProcessName(name);
            // A miss logs an error and returns null, which Connect here and SecondView.Connect
            // both treat as nothing to do.
            SiteItem siteItem = SiteManager.SiteSetting.GetSiteByFullName(name);
            if (siteItem != null)
            {
                return siteItem.Server;
            }
            else
            {
                Log.Error("Can not find server.");
                return null;
            }
        }

        public static SiteItem GetSite(string name)
        {
            name = ProcessName(name);
            return SiteManager.SiteSetting.GetSiteByFullName(name);
        }

        public static SiteItem GetQuickSites()
        {
            return SiteManager.SiteSetting.QuickConnectItem;
        }

        public static SiteItem GetFTPRushSites()
        {
            return SiteManager.SiteSetting.SitesItem;
        }

        public static async Task Connect(string name)
        {
            Server server = GetServer(name);
            if (server != null)
            {
                await Connect(server);
            }
        }

        public static async Task Connect(Server serverItem)
        {
            // Connects through the GUI helper rather than through a particular pane's view model.
            await Rush.GuiHelper.ConnectServer(serverItem);
        }
    }

}
