/*
 * Models saved sites as a tree of SiteItem nodes, in which a node with a Server is a site and a
 * node without one is a folder. Items are addressed by slash-separated full names built from node
 * names below the root, whose own name is left out, for example "/Quick Connect/my dlink".
 * FindSite walks such a name segment by segment. The Server and SiteItem searches go the other
 * way, depth first through folders, building the full name as they descend and trimming it on
 * backtrack, and AddServer combines both to create missing folders. The two fixed root children
 * are read by position, so Init must have run first.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using FTPRushCore.Models;

namespace FTPRushCore.Settings
{
    public class SiteItem
    {
        public string Name { get; set; } = string.Empty;
        public Server Server { get; set; }
        /// <summary>
        /// Starts as an empty list, so a newly constructed site node has a non-null, empty
        /// Children.
        /// </summary>
        public List<SiteItem> Children { get; set; } = new List<SiteItem>();
    }

    public class SiteSetting
    {
        /// <summary>
        /// These names are [JsonIgnore] fields and are not saved. The recursive searches use
        /// RootName to recognise the root and keep it out of full names.
        /// </summary>
        [JsonIgnore]
        public string RootName = "Root";
        [JsonIgnore]
        public string QuickName = "Quick Connect";
        [JsonIgnore]
        public string SitesName = "FTPRush Sites";
        public SiteItem RootItem { get; set; }
        public void Init()
        {
            // Builds the default tree only when RootItem is null; a loaded tree is kept as it is,
            // whatever its children.
            if (RootItem == null)
            {
                RootItem = new SiteItem() { Name = RootName };
                RootItem.Children.Add(new SiteItem() { Name = QuickName });
                RootItem.Children.Add(new SiteItem() { Name = SitesName });
            }
        }

        [JsonIgnore]
        public SiteItem QuickConnectItem { get => RootItem.Children[0]; }

        [JsonIgnore]
        public SiteItem SitesItem { get => RootItem.Children[1]; }

        public bool DeleteServer(string name)
        {
            var siteToDelete = FindSite(name);
            // The parent is the name with its last segment removed by Rush.GetPathPrefix. Removing
            // a folder from its parent takes its whole subtree with it, and if either lookup
            // fails, nothing changes and false is returned.
            var parent = FindSite(Rush.GetPathPrefix(name));
            if (parent == null || siteToDelete == null)
            {
                return false;
            }

            parent.Children.Remove(siteToDelete);
            return true;
        }

        /// <summary>
        /// Get Site by name
        /// </summary>
        /// <param name="name">Fullname like "/quick/my dlink"</param>
        /// <returns></returns>
        public SiteItem GetSiteByFullName(string name)
        {
            // Gives FindSite's result, which is null as soon as any segment along the path is
            // missing.
            var site = FindSite(name);
            if (site != null)
            {
                return site;
            }
            return null;
        }

        /// <summary>
        /// Get FullName by server
        /// </summary>
        /// <param name="server"></param>
        /// <returns>Fullname like "/quick/my dlink", if failed return empty string</returns>
        public string GetFullNameByServer(Server server)
        {
            if (server == null)
                return string.Empty;
            // Starts at "/"; the search appends "Folder/" for each folder it enters and the site
            // name at the match. An empty result means the server sits under no node of the tree.
            string fullName = "/";
            var site = FindSite_Recursive(server, RootItem, ref fullName);
            if (site == null)
                return string.Empty;
            return fullName;
        }

        public string GetFullNameBySite(SiteItem siteItem)
        {
            string fullName = "/";
            var site = FindSite_Recursive(siteItem, RootItem, ref fullName);
            if (site == null)
                return string.Empty;
            return fullName;
        }

        /// <summary>
        /// Get Site by server
        /// </summary>
        /// <param name="server"></param>
        /// <returns></returns>
        public SiteItem GetSiteByServer(Server server)
        {
            string fullName = "/";
            var site = FindSite_Recursive(server, RootItem, ref fullName);
            return site;
        }

        /// <summary>
        /// Get server name by server
        /// </summary>
        /// <param name="server"></param>
        /// <returns></returns>
        public string GetServerName(Server server)
        {
            var site = GetSiteByServer(server);
            if (site != null)
            {
                return site.Name;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Add new server to the list
        /// </summary>
        /// <param name="name"> Fullname like "/quick/my dlink", if some child parent do not exists, it will create s newfolder to contain that item</param>
        /// <param name="server"></param>
        /// <returns></returns>
        public bool AddServer(string name, Server server)
        {
            // Finds the deepest part of name that already exists. If nothing exists, or that part
            // is a site with a Server, nothing can be added beneath it and false is returned.
            var site = GetExistSite(name);
            if (site == null || site.Server != null)
            {
                return false;
            }
            else
            {
                // Example: adding "/FTPRush Sites/work/box" when only "/FTPRush Sites" exists
                // gives parentFullName "/FTPRush Sites" and remainder "/work/box", which creates
                // folder "work" holding site "box". When name itself already exists as a folder,
                // it equals its own full name and nothing is added.
                var parentFullName = GetFullNameBySite(site);
                if (name == parentFullName)
                {
                    return false;
                }
                AddSite_Recursive(name.Substring(parentFullName.Length), server, site);
                return true;
            }
        }

        /// <summary>
        /// Get the closest exist item (according to the fullname)
        /// </summary>
        /// <param name="dirname"></param>
        /// <returns></returns>
        private SiteItem GetExistSite(string dirname)
        {
            // Shortens the name by one trailing segment with GetPathPrefix on each pass until a
            // node is found or the name becomes empty; for example, "/a/b/c" is tried first, then
            // the shorter prefixes.
            while (dirname != string.Empty)
            {
                var site = FindSite(dirname);
                if (site == null)
                {
                    dirname = Rush.GetPathPrefix(dirname);
                }
                else
                {
                    return site;
                }
            }
            return null;
        }

        /// <summary>
        /// Find out site by name(include folder);
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private SiteItem FindSite(string name)
        {
            // Outer slashes are trimmed, so "/Quick Connect/x/" and "Quick Connect/x" find the
            // same item; inner slashes remain as separators.
            name = name.TrimStart('/');
            name = name.TrimEnd('/');
            return FindSite_Recursive(name, RootItem);
        }

        private SiteItem FindSite_Recursive(string name, SiteItem siteItem)
        {
            bool last = false;
            string direct;
            // Splits off the first segment. For example, "Quick Connect/my dlink" gives direct
            // "Quick Connect" and recurses with "my dlink", which has no slash and is matched as
            // the last segment.
            var index = name.IndexOf("/");
            if (index == -1) //last string in name (file/folder)
            {
                last = true; //if name = aaa return siteIem if Name == aaa, not search for children
                direct = name;
            }
            else //not last string (folder)
            {
                direct = name.Substring(0, index);
            }

            foreach (var child in siteItem.Children)
            {
                // The first child with that name wins, so among duplicate names at one level only
                // the first can be reached; names are compared case-sensitively.
                if (child.Name == direct)
                {
                    if (last)
                    {
                        return child;
                    }
                    else
                    {
                        return FindSite_Recursive(name.Substring(index + 1, name.Length - index - 1), child);
                    } //sub folder: search children

                }
            }
            return null;
        }

        private SiteItem FindSite_Recursive(Server server, SiteItem siteItem, ref string fullName)
        {
            if (server == null)
                return null;
            // The root adds nothing to fullName; every other visited node appends its name and a
            // slash.
            if (siteItem.Name != RootName)
            {
                fullName = fullName + siteItem.Name + "/";
            }
            foreach (var child in siteItem.Children)
            {
                // Servers are compared with ==, which is reference identity unless Server defines
                // that operator. Non-matching sites are skipped without descending, and folders
                // are searched depth first, with the first match winning.
                if (child.Server == server)
                {
                    fullName = fullName + child.Name;
                    return child;
                }
                else if (child.Server == null)
                {
                    var result = FindSite_Recursive(server, child, ref fullName);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }
            // Undoes this level's addition to fullName before returning null, so the caller's next
            // sibling starts from the caller's own prefix.
            fullName = Rush.GetPathPrefix(fullName);
            return null;
        }

        private SiteItem FindSite_Recursive(SiteItem toFind, SiteItem siteItem, ref string fullName)
        {
            if (toFind == null)
                return null;
            if (siteItem.Name != RootName)
            {
                fullName = fullName + siteItem.Name + "/";
            }
            foreach (var child in siteItem.Children)
            {
                // SiteItem defines no == operator, so this matches the very node passed in; the
                // match is tested before the Server check, so folders can be found too.
                if (child == toFind)
                {
                    fullName = fullName + child.Name;
                    return child;
                }
                else if (child.Server == null)
                {
                    var result = FindSite_Recursive(toFind, child, ref fullName);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }
            fullName = Rush.GetPathPrefix(fullName);
            return null;
        }

        public int GetSiteCount()
        {
            return GetSiteCount_Recursive(RootItem);
        }

        /// <summary>
        /// Counts nodes that have a Server; a folder adds the count of its subtree, so an empty
        /// folder adds 0. Example: Quick Connect holding 2 sites plus FTPRush Sites holding one
        /// folder with 1 site gives 3.
        /// </summary>
        private int GetSiteCount_Recursive(SiteItem siteItem)
        {
            int count = 0;
            foreach (var child in siteItem.Children)
            {
                if (child.Server == null)
                {
                    count += GetSiteCount_Recursive(child);
                }
                else
                {
                    count++;
                }
            }
            return count;
        }

        private void AddSite_Recursive(string name, Server server, SiteItem siteItem)
        {
            // Removes the slash that AddServer's Substring leaves in front, so "/work/box" becomes
            // "work/box".
            name = name.TrimStart('/');
            var index = name.IndexOf("/");
            if (index == -1) //last string in name (file/folder)
            {
                siteItem.Children.Add(new SiteItem() { Name = name, Server = server });
            }
            else
            {
                // Always creates new nodes, never reusing existing ones. AddServer passes only the
                // part below the deepest existing item, so the first segment is absent there and
                // each later one goes into a folder created just before it. Intermediate nodes get
                // a null Server, which marks them as folders.
                SiteItem child = new SiteItem() { Name = name.Substring(0, index), Server = null };

                siteItem.Children.Add(child);
                AddSite_Recursive(name.Substring(index + 1, name.Length - index - 1), server, child);
            }
        }
    }
}
