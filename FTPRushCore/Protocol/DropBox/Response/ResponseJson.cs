/*
 * Plain classes that Json.NET fills from Dropbox API replies: token exchange, upload session
 * start, file metadata, folder listing pages, errors, account and space usage. Properties mirror
 * the JSON keys, and the ".tag" key needs JsonProperty because it is not a valid C# name.
 * TokenInfo's capitalised names still bind because Json.NET matches property names
 * case-insensitively when deserialising.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace FTPRushCore.Protocol.DropBox.Response
{
    public class SessionInfo
    {
        public String session_id { get; set; }
    }

    public class TokenInfo
    {
        public String Token_type { get; set; }
        public String Expire_in { get; set; }
        public String Scope { get; set; }
        public String Access_token { get; set; }
        public String Refresh_token { get; set; }
    }

    public class FileMetadata
    {
        [JsonProperty(".tag")]
        public string tag { get; set; }
        public string name { get; set; }
        public string path_lower { get; set; }
        public string path_display { get; set; }
        public string id { get; set; }
        public DateTime client_modified { get; set; }
        public DateTime server_modified { get; set; }
        public string rev { get; set; }
        public long size { get; set; }
        public string is_downloadable { get; set; }

        public string content_hash { get; set; }
    }

    public class ListResultResponse
    {
        public IList<FileMetadata> entries { get; set; }
        public string cursor { get; set; }
        public bool has_more { get; set; }
    }

    public class UploadSessionOffsetError
    {
        [JsonProperty(".tag")]
        public string tag { get; set; }
        public Int64 correct_offset { get; set; }
    }

    public class ErrorResponse
    {
        public string error_summary { get; set; }
        /// <summary>
        /// Left dynamic because its shape varies by error; GetTransferResponse reads
        /// error.correct_offset from it after an incorrect_offset summary.
        /// </summary>
        public dynamic error { get; set; }
    }

    public class AccountResponse
    {
        public String email { get; set; }
    }

    public class Allocation
    {
        public UInt64 allocated { get; set; }
    }

    public class UsageResponse
    {
        public UInt64 used { get; set; }
        public Allocation allocation { get; set; }
    }

}
