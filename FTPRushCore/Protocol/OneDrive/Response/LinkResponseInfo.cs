/*
 * Link response; with no JsonProperty attributes, Newtonsoft's case-insensitive matching fills
 * Link, Type and WebUrl from camel-cased JSON.
 */
namespace FTPRushCore.Protocol.OneDrive.Response
{
    public class LinkResponseInfo
    {
        public InnerLinkInfo Link { get; set; }
        public class InnerLinkInfo 
        {
            public string Type { get; set; }
            public string WebUrl { get; set; }
        }
    }
}
