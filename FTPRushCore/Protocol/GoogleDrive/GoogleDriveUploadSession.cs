/*
 * Keeps one upload URL per file name in a static concurrent dictionary shared by all callers, so a
 * later upload of the same name can find its Google Drive session again. AddUrl stores or replaces
 * the entry for a name, GetUrl returns null when there is none, and RemoveSession drops it.
 * CreateTime is recorded with each entry, but nothing here reads it.
 */
using System;
using System.Collections.Generic;

namespace FTPRushCore.Protocol.GoogleDrive
{
    class GoogleUploadSession
    {
        public string UploadUrl { get; set; }
        public DateTime CreateTime { get; set; }
    }

    class GoogleUploadSessionManager
    {
        /// <summary>
        /// Static, so entries last for the whole process. The concurrent dictionary lets several
        /// transfers add and remove entries at the same time.
        /// </summary>
        static IDictionary<string, GoogleUploadSession> _sessionDict = new System.Collections.Concurrent.ConcurrentDictionary<string, GoogleUploadSession>();

        /// <summary>
        /// 获取上传session
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static string GetUrl(string filename)
        {
            if (_sessionDict.TryGetValue(filename, out GoogleUploadSession session))
            {
                return session.UploadUrl;
            }
            return null;
        }

        /// <summary>
        /// 添加session
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="url"></param>
        /// <param name="dateTime">创建时间</param>
        public static void AddUrl(string filename, string url, DateTime dateTime)
        {
            GoogleUploadSession session = new GoogleUploadSession()
            {
                UploadUrl = url,
                CreateTime = dateTime,
            };
            _sessionDict[filename] = session;
        }

        /// <summary>
        /// 删除Session
        /// </summary>
        /// <param name="filename"></param>
        public static void RemoveSession(string filename)
        {
            _sessionDict.Remove(filename);
        }

        public static bool SessionExist(string filename)
        {
            return _sessionDict.ContainsKey(filename);
        }
    }
}
