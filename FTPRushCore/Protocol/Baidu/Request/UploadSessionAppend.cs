/*
 * Builds an append-chunk request body: Cursor pairs the upload session id with the chunk's first
 * byte offset, and UploadSessionAppend wraps one cursor with close preset to false. Example: after
 * two 4 MiB chunks the offset is 8388608.
 */
namespace FTPRushCore.Protocol.Baidu.Request
{
    public class Cursor
    {
        // 上传分片id
        public string session_id { get; set; }

        /// <summary>
        /// 本次上传的首字节
        /// </summary>
        public long offset { get; set; }

        public Cursor(string id, long off) {
            session_id = id;
            offset        = off;
        }
    }

    public class UploadSessionAppend
    {
        public Cursor cursor { get; set; }

        // 是否为结束分片
        // false：不是分片、true：是分片
        public bool close { get; set; }

        public UploadSessionAppend(string id, long offset)
        {
            close  = false;
            cursor = new Cursor(id, offset);
        }
    }
}
