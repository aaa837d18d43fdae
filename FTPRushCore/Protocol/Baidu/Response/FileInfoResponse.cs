/*
 * Two JSON mapping types: one holds photo camera make, model and capture time, the other only a
 * session_id string.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FTPRushCore.Protocol.Baidu.Response
{
    public class PhotoResponseInfo
    {

        public string CameraMake
        {
            set;
            get;
        }

        public string CameraModel
        {
            set;
            get;
        }

        public DateTime TakenDateTime
        {
            set;
            get;
        }

        public PhotoResponseInfo()
        {
        }
    }

    public class SessionInfo
    {
        public string session_id { get; set; }
    }
}
