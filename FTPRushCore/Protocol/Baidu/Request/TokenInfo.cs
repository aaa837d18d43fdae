/*
 * Holds the four token fields as plain strings, Expire_in included, with no parsing or checks.
 */
namespace FTPRushCore.Protocol.Baidu.Request
{
    public class TokenInfo
    {
        public string Refresh_token { get; set; }
        public string Expire_in     { get; set; }
        public string Scope         { get; set; }
        public string Access_token  { get; set; }

        public TokenInfo() { }
    }
}
