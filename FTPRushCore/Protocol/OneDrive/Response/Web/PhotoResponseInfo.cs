/*
 * Photo metadata: camera make and model and when it was taken; a missing date leaves DateTime's
 * default.
 */
using System;

namespace FTPRushCore.Protocol.OneDrive.Response
{
    public class PhotoResponseInfo
    {
        public string CameraMake { get; set; }
        public string CameraModel { get; set; }
        public DateTime TakenDateTime { get; set; }
    }
}
