namespace FTPRushCore.Protocol.Baidu.Request
{
    public class CreateFolder
    {
        // 要创建的目录的全路径，
        // 路径长度限制为1000；
        // 径中不能包含以下字符：\\ ? | " > < : *；
        // 文件名或路径名开头结尾不能是\t，不能是空格，或 .，可以是..；
        // 多个路径用逗号隔开。
        // 必填
        public string path { get; set; }

        // 当path冲突时，是否自动rename
        // 0：不自动rename，返回失败
        // 1：自动rename
        public bool autorename { get; set; }

        /// <summary>
        /// autorename starts false, so a path conflict fails instead of renaming.
        /// </summary>
        public CreateFolder(string strPath) {
            path       = strPath;
            autorename = false;
        }
    }
}
