using System.Collections.Generic;

namespace FTPRushCore.Protocol.GoogleDrive.Response
{
    /// <summary>
    /// nextPageToken is present only while more results remain, and it is passed back as pageToken
    /// to fetch the next page. files stays null when the response omits it.
    /// </summary>
    public class FileItemList
    {
        /// <summary>
        /// 文件列表
        /// </summary>
        public List<FileItem>? files { get; set; }
        /// <summary>
        /// 该资源的类型，这是一个常量string 如 drive#files
        /// </summary>
        public string kind { get; set; }

        /// <summary>
        /// 搜索是否不完整
        /// </summary>
        public bool incompleteSearch { get; set; }

        /// <summary>
        /// 下一页key
        /// </summary>
        public string nextPageToken { get; set; }
    }

    /// <summary>
    /// 磁盘列表
    /// </summary>
    public class DriveItemList
    {
        /// <summary>
        /// 该资源的类型，这是一个常量string 如 drive#files
        /// </summary>
        public string kind { get; set; }

        public List<FileItem>? drives { get; set; }
    }
}
