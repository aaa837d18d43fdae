/*
 * Request body holding one value, written to JSON under the key type.
 */
using Newtonsoft.Json;

namespace FTPRushCore.Protocol.Baidu.Request
{
    public class RequestLinkInfo
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        public RequestLinkInfo() { }
    }
}
