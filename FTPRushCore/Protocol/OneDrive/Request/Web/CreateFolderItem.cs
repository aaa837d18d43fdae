/*
 * Folder-creation request body: the empty Folder serializes as {} to mark the item as a folder,
 * and Behavior is sent as the conflictBehavior annotation.
 */
using Newtonsoft.Json;

namespace FTPRushCore.Protocol.OneDrive.Request
{
    public class Folder
    {
    }


    public class CreateFolderItem
    {
        public Folder folder { get; set; }
        public string name { get; set; }
        [JsonProperty("@microsoft.graph.conflictBehavior")]
        public string Behavior { get; set; }
    }
}
