namespace FTPRushCore.Models
{
    /// <summary>
    /// 传输目录时的 ls 操作枚举
    /// </summary>
    public enum QueueDirState
    {
        /// <summary>
        /// 无
        /// </summary>
        None,
        /// <summary>
        /// 进入文件夹
        /// </summary>
        EnterDir,
        /// <summary>
        /// 离开文件夹
        /// </summary>
        LeaveDir,
    }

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
