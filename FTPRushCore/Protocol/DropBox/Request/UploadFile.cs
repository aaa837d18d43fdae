/*
 * Commit options for an upload: the constructor takes the full path and presets overwrite mode,
 * with autorename, mute and strict_conflict all false, so each request carries every field.
 */
namespace FTPRushCore.Protocol.DropBox.Request
{
    public class UploadFile
    {
        // 上传文件的全路径名
        public string path { get; set; }

        // 写入模式，overwrite：覆盖，add：报错不覆写，update：rev
        public string mode { get; set; }

        // 自动重命名
        public bool autorename { get; set; }

        // 是否通知其他设备
        public bool mute { get; set; }

        // 绕过同名、同内容校验，1：绕过，0：不绕过
        public bool strict_conflict { get; set; }

        public UploadFile(string strPath)
        {
            path = strPath;
            mode = "overwrite";
            autorename = false;
            mute = false;
            strict_conflict = false;
        }
    }
}
