namespace FTPRushCore.Models
{
    /// <summary>
    /// 传输文件夹时的 ls 操作
    /// </summary>
    public struct QueueDirEvent
    {
        /// <summary>
        /// 状态
        /// </summary>
        public QueueDirState State { get; set; }

        /// <summary>
        /// 文件夹名
        /// </summary>
        public string Name { get; set; }
    }
}
