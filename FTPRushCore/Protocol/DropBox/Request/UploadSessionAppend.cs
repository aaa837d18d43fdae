/*
 * Request bodies for appending to an upload session: Cursor pairs a session id with an offset, and
 * UploadSessionAppend wraps one Cursor with close set to false. UploadSessionFinish reuses Cursor,
 * so both send the same cursor shape.
 */
using Newtonsoft.Json;

namespace FTPRushCore.Protocol.DropBox.Request
{
    public class Cursor
    {
        public string session_id { set; get; }
        public long offset { set; get; }

        public Cursor(string id, long off)
        {
            this.session_id = id;
            this.offset = off;
        }
    }

    public class UploadSessionAppend
    {
        public Cursor cursor { set; get; }
        public bool close { set; get; }
        public UploadSessionAppend(string id, long offset)
        {
            close = false;
            cursor = new Cursor(id, offset);
        }
    }
}
