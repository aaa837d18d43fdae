/*
 * Tracks Dropbox upload sessions per target file name in one static, process-wide map, so an
 * interrupted large upload can resume with the same session id and confirmed byte offset.
 * DropBoxSession holds one entry, and the static methods of DropBoxUploadSessionManager read and
 * update it. Lookups for an unknown name return null or 0, and SetTransfered ignores an unknown
 * name. AddID replaces any existing entry with a fresh one whose Transfered is 0.
 */
using System;
using System.Collections.Generic;

namespace FTPRushCore.Protocol.DropBox
{
    class DropBoxSession
    {
        public String ID { get; set; }
        public Int64 Transfered { get; set; }
        public DateTime CreateTime { get; set; }
    }

    class DropBoxUploadSessionManager
    {
        public static String GetID(String filename)
        {
            if (_sessionDict.ContainsKey(filename))
            {
                return _sessionDict[filename].ID;
            }
            else
            {
                return null;
            }
        }

        public static void AddID(String filename, String id)
        {
            var s = new DropBoxSession() { ID = id, CreateTime = DateTime.Now };
            _sessionDict[filename] = s;
        }

        public static void SetTransfered(String filename, Int64 transfered)
        {
            if (_sessionDict.ContainsKey(filename))
            {
                _sessionDict[filename].Transfered = transfered;
            }
        }

        public static Int64 GetTransfered(String filename)
        {
            if (_sessionDict.ContainsKey(filename))
            {
                return _sessionDict[filename].Transfered;
            }
            else
            {
                return 0;
            }
        }

        public static void RemoveSession(String filename)
        {
            _sessionDict.Remove(filename);
        }

        public static Boolean SessionExist(String filename)
        {
            return _sessionDict.ContainsKey(filename);
        }

        /// <summary>
        /// Keyed by the exact name string given, so "/a" and "/a/" are separate entries.
        /// </summary>
        private static IDictionary<String, DropBoxSession> _sessionDict = new System.Collections.Concurrent.ConcurrentDictionary<string, DropBoxSession>();
    }
}
