/*
 * Rename request body: a new name plus a parentReference whose path gives the destination folder;
 * the constructor creates the reference so its path can be set directly.
 */
namespace FTPRushCore.Protocol.Baidu.Request
{
    public class RenameRequest
    {
        public ParentReference parentReference { get; set; }
        public string name { get; set; }

        public RenameRequest() {
            parentReference = new ParentReference();
        }
    }

    public class ParentReference
    {
        public string path { get; set; }
        public ParentReference() { }
    }
}
