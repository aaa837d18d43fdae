/*
 * Body whose only field, close, starts as false.
 */
namespace FTPRushCore.Protocol.DropBox.Request
{
    public class UploadSessionStart
    {
        public bool close { set; get; }
        public UploadSessionStart()
        {
            close = false;
        }
    }
}
