using System;

namespace FTPRushCore.Protocol.GoogleDrive.Response
{
    /// <summary>
    /// Lowercase property names mirror Drive's JSON fields, so they bind without mapping. size and
    /// the times are value types and cannot be null. Fields a response omits, such as size for
    /// folders, stay 0 or DateTime.MinValue.
    /// </summary>
    public class FileItem
    {
        /// <summary>
        /// 该资源的类型，这是一个常量string 如 drive#file
        /// </summary>
        public string kind { get; set; }
        /// <summary>
        /// 文件大小
        /// </summary>
        public long size { get; set; }

        /// <summary>
        /// 文件名称
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 文件id
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// mime类型 用来区分文件夹
        /// </summary>
        public string mimeType { get; set; }


        /// <summary>
        /// 修改时间
        /// </summary>
        public DateTime modifiedTime { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime createdTime { get; set; }

        /// <summary>
        /// 访问时间
        /// </summary>
        public DateTime viewedByMeTime { get; set; }
    }

    /// <summary>
    /// 磁盘
    /// </summary>
    public class DriveItem
    {
        /// <summary>
        /// 该资源的类型，这是一个常量string 如 drive#file
        /// </summary>
        public string kind { get; set; }

        /// <summary>
        /// 磁盘名称  与主目录同名
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 磁盘的ID
        /// </summary>
        public string id { get; set; }
    }
}
