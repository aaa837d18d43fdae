/*
 * Closing body of an upload session: a cursor with the session id and offset, plus an UploadFile
 * commit for the file name with its preset options.
 */
using FTPRushCore.Protocol.DropBox.Request;

namespace FTPRushCore.Protocol.Baidu.Request
{
    public class UploadSessionFinish
    {
        public Cursor cursor { get; set; }

        public UploadFile commit { get; set; }

        public UploadSessionFinish(string filename, string id, long offset) {
            cursor = new Cursor(id, offset);
            commit = new UploadFile(filename);
        }
    }
}
