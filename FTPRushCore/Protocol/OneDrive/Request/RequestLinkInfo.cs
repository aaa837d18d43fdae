/*
 * Request body whose single link type value is serialized under the JSON name "type".
 */
using Newtonsoft.Json;

namespace FTPRushCore.Protocol.OneDrive.Request
{
    public class RequestLinkInfo
    {
        [JsonProperty("type")]
        public string Type
        {
            get; set;
        }
    }
}
