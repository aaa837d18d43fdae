/*
 * Body that pairs a session cursor with a commit that UploadFile builds from the file name.
 */
namespace FTPRushCore.Protocol.DropBox.Request
{
    public class UploadSessionFinish
    {
        public Cursor cursor { set; get; }
        public UploadFile commit { set; get; }

        public UploadSessionFinish(string filename, string id, long offset)
        {
            cursor = new Cursor(id, offset);
            commit = new UploadFile(filename);
        }

    }
}
