namespace FTPRushCore.Protocol.GoogleDrive.Response
{
    /// <summary>
    /// Access Token信息
    /// </summary>
    public class TokenInfo
    {
        /// <summary>
        /// token类型
        /// </summary>
        public string Token_type { get; set; }

        /// <summary>
        /// token到期时间
        /// </summary>
        [Newtonsoft.Json.JsonProperty("expires_in")]
        public string Expire_in { get; set; }

        /// <summary>
        /// token访问范围
        /// </summary>
        public string Scope { get; set; }

        /// <summary>
        /// 刷新token
        /// </summary>
        public string Refresh_token { get; set; }

        /// <summary>
        /// access token
        /// </summary>
        public string Access_token { get; set; }
    }
}
