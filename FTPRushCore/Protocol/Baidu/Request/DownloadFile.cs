/*
 * A value type with one settable path, copied on assignment.
 */
namespace FTPRushCore.Protocol.Baidu.Request
{
    public struct DownloadFile
    {
        public string path { set; get; }
    }
}
