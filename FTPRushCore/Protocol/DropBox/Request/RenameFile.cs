/*
 * JSON body that moves from_path to to_path. The constructor sets autorename to false and
 * allow_shared_folder and allow_ownership_transfer to true.
 */
namespace FTPRushCore.Protocol.DropBox.Request
{
    public class RenameFile
    {
        public string from_path { get; set; }
        public string to_path { get; set; }
        public bool allow_shared_folder { get; set; }
        public bool autorename { get; set; }
        public bool allow_ownership_transfer { get; set; }

        public RenameFile(string from, string to)
        {
            from_path = from;
            to_path = to;
            allow_shared_folder = true;
            autorename = false;
            allow_ownership_transfer = true;
        }

    }
}
