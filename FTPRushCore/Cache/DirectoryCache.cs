/*
 * Keeps an in-memory, per-server cache of directory listings and patches it as files and folders
 * are added, resized, renamed or removed. Each listing is stored under the server's key followed
 * by the directory path. GetCahceList hands out the stored list itself, and the other methods edit
 * that list in place. Edits only touch directories whose listing is already cached, and each
 * change calls Rush.GuiHelper.ResetFileList for the affected directory. Directory entries are
 * marked by a trailing slash, which RemoveDir also relies on to drop a folder's listing together
 * with every listing beneath it.
 */
using FTPRushCore;
using FTPRushCore.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FTPRushCore.Cache
{
    public class DirectoryCache
    {
        /// <summary>
        /// One shared instance, created by the static initializer and returned by Instance().
        /// </summary>
        private static DirectoryCache _instance = new DirectoryCache();
        /// <summary>
        /// Maps server key plus directory path to that directory's entries; a missing key means the
        /// directory is not cached, which is different from an empty list.
        /// </summary>
        private Dictionary<string, List<RushFileInfo>> _CacheDict = new Dictionary<string, List<RushFileInfo>>();

        /// <summary>
        /// Inserts or updates one entry in its parent's cached listing, treating a trailing slash
        /// on itemName as a directory.
        /// </summary>
        void AddItem(string itemName, long size, DateTime date, Server serverItem)
        {
            string path = Rush.GetPathPrefix(itemName);
            string name = Rush.GetPathLastPart(itemName);

            RushFileInfo info = new RushFileInfo();
            info.Dir = false;
            if (itemName.Last() == '/')
            {
                info.Dir = true;
            }
            info.Name = name;
            info.Size = size;
            // The single date fills all three timestamps.
            info.LastWriteTime = date;
            info.LastAccessTime = date;
            info.CreationTime = date;

            // list had cached?
            List<RushFileInfo> list = GetCahceList(path, serverItem);
            // Only an existing listing is patched; nothing is created for an uncached parent.
            if (list == null)
            {
                return;
            }

            // exist update
            foreach (var item in list)
            {
                if (item.Name == info.Name)
                {
                    // just update name list, can not get exactly info of directory
                    // so just ignore
                    if (info.Dir)
                    {
                        return;
                    }

                    item.Size = info.Size;
                    item.CreationTime = info.CreationTime;
                    item.LastWriteTime = info.LastWriteTime;
                    item.LastAccessTime = info.LastAccessTime;

                    Rush.GuiHelper.ResetFileList(path, serverItem);

                    return;
                }
            }

            // Names not found in the listing are appended and flagged ManualAdd.
            info.ManualAdd = true;
            list.Add(info);

            Rush.GuiHelper.ResetFileList(path, serverItem);
        }

        /// <summary>
        /// Deletes the first entry whose name matches the path's last part from the parent's cached
        /// listing, then resets that directory in the GUI.
        /// </summary>
        void RemoveItem(string name, Server serverItem)
        {
            List<RushFileInfo> list = GetCahceList(Rush.GetPathPrefix(name), serverItem);
            if (list == null)
            {
                return;
            }

            foreach (var item in list)
            {
                if (item.Name == Rush.GetPathLastPart(name))
                {
                    // Returning right after Remove stops the foreach from continuing over the
                    // modified list, which would throw InvalidOperationException.
                    list.Remove(item);

                    Rush.GuiHelper.ResetFileList(Rush.GetPathPrefix(name), serverItem);

                    return;
                }
            }
        }

        public static DirectoryCache Instance()
        {
            return _instance;
        }

        /// <summary>
        /// Splits path into parent directory and name; returns null when the parent isn't cached or
        /// holds no entry with that name.
        /// </summary>
        public RushFileInfo GetFileInfo(string path, Server serverItem)
        {
            var list = GetCahceList(Rush.GetPathPrefix(path), serverItem);
            if (list == null)
            {
                return null;
            }

            return list.Find(f => f.Name == Rush.GetPathLastPart(path));
        }

        public RushFileInfo GetFileInfo(string dir, int index, Server serverItem)
        {
            var list = GetCahceList(dir, serverItem);
            if (list == null)
            {
                return null;
            }

            // An index at or past the end yields null instead of throwing.
            if (index < list.Count)
            {
                return list[index];
            }

            return null;
        }

        /// <summary>
        /// The directory goes through Rush.FormatDir before the key is built, and the stored list
        /// is returned by reference, so changes made through it change the cache.
        /// </summary>
        public List<RushFileInfo> GetCahceList(string dir, Server serverItem)
        {
            string key = GenerateKey(Rush.FormatDir(dir), serverItem);

            if (_CacheDict.ContainsKey(key))
            {
                return _CacheDict[key];
            }

            return null;
        }

        /// <summary>
        /// Replaces any listing already stored for the key; dir is used as passed, without
        /// FormatDir.
        /// </summary>
        public void AddCacheList(string dir, List<RushFileInfo> list, Server serverItem)
        {
            _CacheDict[GenerateKey(dir, serverItem)] = list;
        }

        /// <summary>
        /// Plain concatenation, server key directly followed by the path; RemoveDir's prefix match
        /// depends on this layout.
        /// </summary>
        public string GenerateKey(string dir, Server serverItem)
        {
            return serverItem.GetKey() + dir;
        }

        /// <summary>
        /// Normalizes the name and registers every ancestor directory through AddDir before adding
        /// or updating the file entry itself.
        /// </summary>
        public void AddFile(string filename, long size, DateTime date, Server serverItem)
        {
            filename = Rush.FormatFile(filename);
            string dir = Rush.GetPathPrefix(filename);

            AddDir(dir, date, serverItem);

            AddItem(filename, size, date, serverItem);
        }

        /// <summary>
        /// Sets AllocationSize on a cached file entry; directory entries, uncached parents and
        /// unknown names are ignored.
        /// </summary>
        public void SetAllocSize(string filename, long allocsize, Server serverItem)
        {
            filename = Rush.FormatFile(filename);
            string dir = Rush.GetPathPrefix(filename);
            string name = Rush.GetPathLastPart(filename);

            List<RushFileInfo> list = GetCahceList(dir, serverItem);
            if (list == null)
            {
                return;
            }

            foreach (var item in list)
            {
                if (item.Name == name)
                {
                    if (item.Dir)
                    {
                        return;
                    }

                    item.AllocationSize = allocsize;

                    Rush.GuiHelper.ResetFileList(dir, serverItem);
                    return;
                }
            }
        }

        /// <summary>
        /// Same lookup and rules as SetAllocSize, but updates Size.
        /// </summary>
        public void SetSize(string filename, long size, Server serverItem)
        {
            filename = Rush.FormatFile(filename);
            string dir = Rush.GetPathPrefix(filename);
            string name = Rush.GetPathLastPart(filename);

            List<RushFileInfo> list = GetCahceList(dir, serverItem);
            if (list == null)
            {
                return;
            }

            foreach (var item in list)
            {
                if (item.Name == name)
                {
                    if (item.Dir)
                    {
                        return;
                    }

                    item.Size = size;

                    Rush.GuiHelper.ResetFileList(dir, serverItem);
                    return;
                }
            }
        }

        /// <summary>
        /// Adds each path prefix as a directory entry, one level at a time. For parts "", "a", "b",
        /// "" the empty parts are skipped and the calls are AddItem("/a/") then AddItem("/a/b/").
        /// </summary>
        public void AddDir(string dir, DateTime date, Server serverItem)
        {
            dir = Rush.FormatDir(dir);

            string[] parts = dir.Split('/');
            string current = "/";

            foreach (var item in parts)
            {
                if (item != string.Empty)
                {
                    string temp = current + item + "/";
                    AddItem(temp, 0, date, serverItem);
                    current = temp;
                }
            }
        }

        /// <summary>
        /// The old entry is read before RemoveFile deletes it, so its size and date can be reused
        /// for the new name.
        /// </summary>
        public void RenameFile(string oldname, string newname, Server serverItem)
        {
            // so many op. just get info here.
            RushFileInfo info = GetFileInfo(oldname, serverItem);

            RemoveFile(oldname, serverItem);

            // With nothing cached for the old name, the new parent's listing is dropped from the
            // cache rather than patched, and the GUI is told to reset that directory.
            if (info == null)
            {
                // remove parent cache
                string dir = Rush.GetPathPrefix(newname);
                string key = GenerateKey(dir, serverItem);
                _CacheDict.Remove(key);

                Rush.GuiHelper.ResetFileList(dir, serverItem);

                return;
            }
            // Re-adds under the new path with the old size; all three timestamps take the old
            // LastWriteTime.
            AddFile(newname, info.Size, info.LastWriteTime, serverItem);
        }

        /// <summary>
        /// Works like RenameFile, but RemoveDir also drops the cached listings under the old path,
        /// and none of them move to the new path; AddDir only creates the directory entries along
        /// newname.
        /// </summary>
        public void RenameDir(string oldname, string newname, Server serverItem)
        {
            // so many op. just get info here.
            var info = GetFileInfo(oldname, serverItem);

            RemoveDir(oldname, serverItem);

            if (info == null)
            {
                // remove parent cache
                string dir = Rush.GetPathPrefix(newname);
                string key = GenerateKey(dir, serverItem);
                _CacheDict.Remove(key);

                Rush.GuiHelper.ResetFileList(dir, serverItem);
                return;
            }
            AddDir(newname, info.LastWriteTime, serverItem);
        }

        public void RemoveFile(string filename, Server serverItem)
        {
            RemoveItem(filename, serverItem);
        }

        /// <summary>
        /// The trailing slash makes the prefix match below cover only this folder and its
        /// descendants.
        /// </summary>
        public void RemoveDir(string dirname, Server serverItem)
        {
            if (dirname.Last() != '/')
            {
                dirname += "/";
            }

            RemoveItem(dirname, serverItem);

            string key = GenerateKey(dirname, serverItem);
            int keyLen = key.Length;
            var keys = _CacheDict.Keys.ToList();
            foreach (var item in keys)
            {
                // The length check keeps Substring from throwing on keys shorter than the prefix.
                if (item.Length >= keyLen)
                {
                    // remove all files under this dir
                    // it can't be the same dir
                    // dir `\a\b\c` can't remove `\a\b_2`
                    if (item.Substring(0, keyLen) == key)
                    {
                        _CacheDict.Remove(item);
                    }
                }
            }
        }
    }
}
