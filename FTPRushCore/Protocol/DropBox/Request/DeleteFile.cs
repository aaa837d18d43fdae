/*
 * JSON body carrying a single path, set by the constructor.
 */
namespace FTPRushCore.Protocol.DropBox.Request
{
    public class DeleteFile
    {
        public string path { get; set; }

        public DeleteFile(string strPath)
        {
            path = strPath;
        }
    }
}
