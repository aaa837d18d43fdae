/*
 * Binds the ".tag" JSON key to tag; correct_offset reads as a long.
 */
using Newtonsoft.Json;

namespace FTPRushCore.Protocol.Baidu.Response
{
    public class UploadSessionOffsetError
    {
        [JsonProperty(".tag")] public string tag { set; get; }
        public long correct_offset { set; get; }
    }
}
