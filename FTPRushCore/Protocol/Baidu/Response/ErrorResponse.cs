/*
 * Maps an error body: error_summary as text and error as an untyped object.
 */
namespace FTPRushCore.Protocol.Baidu.Response
{
    public class ErrorResponse
    {
        public string error_summary { set; get; }
        public object error { set; get; }
    }
}
