/*
 * JSON body holding the given path, with autorename always set to false.
 */
namespace FTPRushCore.Protocol.DropBox.Request
{
    public class CreateFolder
    {
        public string path { get; set; }
        public bool autorename { get; set; }

        public CreateFolder(string strPath)
        {
            path = strPath;
            autorename = false;
        }
    }
}
