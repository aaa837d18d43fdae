/*
 * Opening request body for an upload session, with close preset to false.
 */
namespace FTPRushCore.Protocol.Baidu.Request
{
    public class UploadSessionStart
    {
        // 是否为结束分片
        // false：不是分片、true：是分片
        public bool close { get; set; }

        public UploadSessionStart()
        {
            close = false;
        }
    }
}
