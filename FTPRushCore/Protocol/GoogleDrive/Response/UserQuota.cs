namespace FTPRushCore.Protocol.GoogleDrive.Response
{
    /// <summary>
    /// 用户信息
    /// </summary>
    public class User
    {
        /// <summary>
        /// 邮箱地址
        /// </summary>
        public string? emailAddress { get; set; }
    }

    /// <summary>
    /// 空间信息
    /// </summary>
    public class StorageQuota
    {
        /// <summary>
        /// 空间上限
        /// </summary>
        public ulong limit { get; set; }

        /// <summary>
        /// 已使用
        /// </summary>
        public ulong usage { get; set; }
    }

    /// <summary>
    /// Both parts are nullable and stay null when the response omits them. An unlimited quota has
    /// no limit, leaving it 0.
    /// </summary>
    public class UserQuota
    {
        public User? user { get; set; }
        public StorageQuota? storageQuota { get; set; }
    }
}
