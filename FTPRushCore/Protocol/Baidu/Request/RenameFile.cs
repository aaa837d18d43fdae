/*
 * Rename or move request body whose lowercase property names follow the request's field names.
 */
namespace FTPRushCore.Protocol.Baidu.Request
{
    public class RenameFile
    {
        // 源路径（绝对路径），文件或目录
        // 注意：文件需要包含文件拓展名，目录名结尾不能为 /
        public string path { get; set; }

        // 目标路径（绝对路径），文件或目录
        // 注意：若目标目录不存在，则会自动创建目录
        public string dest { get; set; }

        // 新文件名，该参数只针对文件，目录的话，设置了也没用
        // 原生百度网盘客户端交互方式中：明确选中目录后进行改名
        public string newname { get; set; }

        // 设置文件重名时的处理策略：
        // fail（默认处理策略）：如果重名了则本次操作失败，也就是不进行rename操作
        // newcopy：系统自动重命名，格式为：“正常文件名(编号).文件拓展名”
        // overwrite：直接覆盖已存在的文件
        public string ondup { get; set; }

        /// <summary>
        /// Only ondup is preset; path, dest and newname stay null until the caller sets them.
        /// </summary>
        public RenameFile() {
            ondup = "fail";
        }
    }
}
