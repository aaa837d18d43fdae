/*
 * Upload request body: UploadFileRequest wraps one UploadFileItem, created in its constructor,
 * which carries the file name and the conflict behavior under its annotated JSON key.
 */
using Newtonsoft.Json;

namespace FTPRushCore.Protocol.Baidu.Request
{
    public class UploadFileRequest
    {
        public UploadFileItem item { get; set; }

        public UploadFileRequest() {
            item = new UploadFileItem();
        }
    }

    public class UploadFileItem
    {
        [JsonProperty("@microsoft.graph.conflictBehavior")]
        public string Behavior { get; set; }

        public string name { get; set; }

        public UploadFileItem() { }
    }
}
