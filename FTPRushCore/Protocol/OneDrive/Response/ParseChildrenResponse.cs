/*
 * One page of a children listing: Value carries the items and NextLink, when present, the address
 * of the following page.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace FTPRushCore.Protocol.OneDrive.Response
{
    public class ParseChildrenResponse
    {
        public IList<ItemInfoResponse> Value { get; set; }
        [JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }
        [JsonProperty("@odata.context")]
        public string Context { get; set; }
    }

    /// <summary>
    /// Declares no members, so each listed item deserializes with none of its JSON fields kept.
    /// </summary>
    public class ItemInfoResponse
    {
    }
}
