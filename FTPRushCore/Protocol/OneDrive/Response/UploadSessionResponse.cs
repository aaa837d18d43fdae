/*
 * Reply that opens an upload session: the URL to upload to and when the session expires.
 */
using System;

namespace FTPRushCore.Protocol.OneDrive.Response
{
    public class UploadSessionResponse
    {
        public string uploadUrl { get; set; }
        public DateTime expirationDateTime { get; set; }
    }
}
