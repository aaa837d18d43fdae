/*
 * Request bodies for uploads and renames; each wrapper's constructor creates its nested object, so
 * callers can set item.name or parentReference.path without a null check.
 */
using Newtonsoft.Json;

namespace FTPRushCore.Protocol.OneDrive.Request
{
    public class UploadFileRequest
    {
        public UploadFileItem item { get; set; }
        public UploadFileRequest()
        {
            item = new UploadFileItem();
        }
    }
    public class UploadFileItem
    {
        [JsonProperty("@microsoft.graph.conflictBehavior")]
        public string Behavior { get; set; }
        public string name { get; set; }
    }

    public class RenameRequest
    {
        public ParentReference parentReference { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Only parentReference is created here; name stays null until assigned.
        /// </summary>
        public RenameRequest()
        {
            parentReference = new ParentReference();
        }
    }
    public class ParentReference
    {
        public string path { get; set; }

        public ParentReference()
        {
        }
    }
}
