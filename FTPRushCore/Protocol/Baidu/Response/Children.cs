/*
 * Plain classes that Newtonsoft.Json fills from response bodies by matching property names to JSON
 * keys. NextLink is the exception: it reads the "@odata.nextLink" key, whose name cannot be a C#
 * identifier. ParseChildrenResponse pairs a page of items with that next link, and the upload
 * session classes hold an upload URL, an expiry time and the ranges still expected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FTPRushCore.Protocol.OneDrive.Response;

namespace FTPRushCore.Protocol.Baidu.Response
{
    public class FileResponseInfo
    {

        public FileResponseInfo()
        {

        }
    }

    public class FolderResponseInfo
    {
        public  int ChildCount
        {
            set;
            get;
        }
        public FolderResponseInfo()
        {
        }
    }

    public class ImageResponseInfo
    {
        public int Height
        {
            set;
            get;
        }

        public int Width
        {
            set;
            get;
        }

        public ImageResponseInfo()
        {
        }
    }

    public class LinkResponseInfo
    {

        public InnerLinkInfo Link
        {
            set;
            get;
        }

        public LinkResponseInfo()
        {
        }

        public class InnerLinkInfo
        {
            public string Type
            {
                set;
                get;
            }

            public string WebUrl
            {
                set;
                get;
            }

            public InnerLinkInfo()
            {
            }
        }
    }

    public class ParseChildrenResponse
    {
        public IList<ItemInfoResponse> Value
        {
            set;
            get;
        }

        [JsonProperty("@odata.nextLink")]
        public string NextLink
        {
            set;
            get;
        }

        public ParseChildrenResponse()
        {
        }
    }

    public class UploadSessionResponse
    {
        public string uploadUrl
        {
            set;
            get;
        }
        public DateTime expirationDateTime
        {
            set;
            get;
        }

        public UploadSessionResponse()
        {
        }
    }

    public class UploadSessionStatus
    {
        public List<string> nextExpectedRanges { set; get; }
        public DateTime expirationDateTime { set; get; }

        /// <summary>
        /// Returns the start of the first expected range, so "1048576-" and "1048576-2097151" both
        /// give 1048576. An empty list throws FormatException, and an entry without a hyphen makes
        /// Substring throw.
        /// </summary>
        public long GetTransfered()
        {
            if(nextExpectedRanges.Count == 0)
                throw new FormatException("nextExpectedRanges format exception");
            return Convert.ToInt64(nextExpectedRanges.ElementAt(0).Substring(0,nextExpectedRanges.ElementAt(0).IndexOf("-")));
        }
    }
}
