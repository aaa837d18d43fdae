/*
 * Mapping types for the file API's JSON. Callers treat any errno other than 0 as failure, and
 * CheckResponse reads only errno so that any body can be checked for -6. FileMetadata holds one
 * entry, and its dlink is filled only when requested.
 */
using System.Collections.Generic;

namespace FTPRushCore.Protocol.Baidu.Response
{
    public class FileMetadata
    {
        public long fs_id { set; get; }
        public string server_filename { set; get; }
        public bool isdir { set; get; }
        public string path { set; get; }
        public long local_mtime { set; get; }
        public long server_mtime { set; get; }
        public string md5 { set; get; }
        public long size { set; get; }

        public string dlink { set; get; }
    }

    public class ListResultResponse
    {
        public int errno { set; get; }
        public IList<FileMetadata> list { set; get; }
    }

    public class CheckResponse
    {
        public int errno { set; get; }
    }

    public class FileManagerResponse
    {
        public int errno { set; get; }
    }
}
