/*
 * Quota reply: unsigned total and used values plus the @odata.context string.
 */
using Newtonsoft.Json;

namespace FTPRushCore.Protocol.OneDrive.Response
{
    public class QuotaResponse
    {
        [JsonProperty("@odata.context")]
        public string context { get; set; }
        public ulong total { get; set; }
        public ulong used { get; set; }
    }
}
