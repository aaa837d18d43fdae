/*
 * Folder-creation request body: an empty Folder object marks the item as a folder, alongside its
 * name and its conflict behavior under the annotated JSON key.
 */
using Newtonsoft.Json;

namespace FTPRushCore.Protocol.Baidu.Request
{
    public class Folder
    {
        public Folder() { }
    }

    public class CreateFolderItem
    {
        [JsonProperty("@microsoft.graph.conflictBehavior")]
        public string Behavior { get; set; }

        public Folder folder { get; set; }

        public string name { get; set; }

        public CreateFolderItem() { }
    }
}
