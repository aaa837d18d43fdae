/*
 * Connects to a Baidu netdisk account through OAuth and maps directory listing, folder creation,
 * delete, rename, size lookup and download onto its REST endpoints. GetStartUri builds the
 * authorize URI, and GetTokenFromUri trades the returned code for an access token kept in Token.
 * The Baidu request helpers append that token to the query string, and the response helpers run
 * Login again once when the JSON errno is -6. Because the API addresses files by fs_id, ListDir
 * caches each file's id in a static dictionary keyed by server key plus path. Size lookup and
 * download read that cache and list the parent directory first on a miss, while delete and rename
 * evict entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using FTPRushCore.Models;
using FTPRushCore.Protocol.Baidu.Request;
using FTPRushCore.Protocol.Baidu.Response;
using FTPRushCore.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FTPRushCore.Protocol.Baidu
{
    public class BaiduService : OAuthWebClient
    {
        /// <summary>
        /// OAuth redirect target, sent in the authorize URI and again, URL-encoded, in the token
        /// exchange; the two values must match for the code to be accepted.
        /// </summary>
        protected override string RedirectUrl => "http://localhost:5491";
        private readonly string _clientId = "YOUR_BAIDU_CLIENT_ID";

        private const string RequestLogOut = "https://login.live.com/oauth20_logout.srf?client_id={0}&redirect_uri={1}";
        private const string ClientSecret = @"YOUR_BAIDU_CLIENT_SECRET";

        /// <summary>
        /// Comma-separated scope list; GetStartUri URL-encodes it, so the comma goes out as %2C.
        /// </summary>
        private const string ScopeString = "basic,netdisk";

        /// <summary>
        /// Format slots in order are client id, scope, response type and redirect URI; GetStartUri
        /// appends the result to StartUrl, which is why it begins with a question mark.
        /// </summary>
        private const string StartQuery = @"?client_id={0}&scope={1}&response_type={2}&redirect_uri={3}";

        private const string StartUrl = "https://openapi.baidu.com/oauth/2.0/authorize";
        /// <summary>
        /// Requests the authorization-code flow, so the redirect carries a code that
        /// GetTokenFromUri must exchange for a token.
        /// </summary>
        private const string TokenMode = "code";

        private const int BaiduFileLimit = 4194304;
        /// <summary>
        /// Largest number of bytes sent in one PUT by GetOneDriveUploadStream, and the chunk size
        /// that GetUploadContinueSize reports for larger files.
        /// </summary>
        private const long OneDriveLargeFileLimit = 32768000;
        /// <summary>
        /// Holds the current download response so the stream returned by OnDownloadStart stays tied
        /// to it; each new download overwrites it.
        /// </summary>
        HttpWebResponse _response;

        JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii };

        /// <summary>
        /// Static, so cached ids are shared by every instance; keys start with Server.GetKey() to
        /// keep different servers apart. Maps a path to its fs_id as text, and is filled only by
        /// ListDir and only for files.
        /// </summary>
        private static Dictionary<string, string> _IDdict = new Dictionary<string, string>();

        public BaiduService()
        {

        }

        public override Uri GetStartUri()
        {
            string q = string.Format(StartQuery, _clientId, WebUtility.UrlEncode(ScopeString), TokenMode,
                WebUtility.UrlEncode(RedirectUrl));
            return new Uri(StartUrl + q);
        }

        /// <summary>
        /// Returns at once when Token is already empty; otherwise sends one GET, disposes the
        /// response unread, then clears Token. If the GET throws, Token keeps its value.
        /// </summary>
        public async Task Logout()
        {
            if (Token == string.Empty)
                return;

            using (HttpClient client = new HttpClient())
            {
                string url = string.Format(RequestLogOut, _clientId, RedirectUrl);
                (await client.GetAsync(url)).Dispose();
            }
            Token = string.Empty;
        }

        /// <summary>
        /// Every dictionary helper below goes through this, so a lookup matches only when it uses
        /// exactly the path string that was used when the entry was added.
        /// </summary>
        private string GenerateKey(string pathname)
        {
            return Server.GetKey() + pathname;
        }

        private void AddToDict(string pathname, string id)
        {
            string key = GenerateKey(pathname);
            _IDdict[key] = id;
        }

        private void RemoveFromDict(string pathname)
        {
            string key = GenerateKey(pathname);
            _IDdict.Remove(key);
        }

        /// <summary>
        /// Removes every cached id whose path starts with the given one; for example, "/docs/"
        /// drops "/docs/a.txt" and "/docs/sub/b.txt". The key list is copied first because removing
        /// from a Dictionary while enumerating its Keys throws.
        /// </summary>
        private void RemoveFromDictStartWith(string pathname)
        {
            string key = GenerateKey(pathname);
            foreach (string tKey in _IDdict.Keys.ToList())
            {
                if (tKey.StartsWith(key))
                {
                    _IDdict.Remove(tKey);
                }
            }
        }

        private bool ContainsKey(string pathname)
        {
            string key = GenerateKey(pathname);
            return _IDdict.ContainsKey(key);
        }

        /// <summary>
        /// Throws KeyNotFoundException when the path is not cached, so callers check ContainsKey
        /// first.
        /// </summary>
        private string GetIdFromDict(string pathname)
        {
            string key = GenerateKey(pathname);
            return _IDdict[key];
        }
        /// <summary>
        /// Sends buffer as the body with a Bearer header and returns the whole response body as a
        /// string. On a WebException carrying 401 or 403, or while Token is null, it runs Login,
        /// rebuilds the request with the same URL, method and content type, and sends the buffer
        /// once more. Any other failure, or a failure of the retry, is rethrown.
        /// </summary>
        public async Task<string> SendOneDriveRequest(HttpWebRequest httpWebRequest, byte[] buffer)
        {
            try
            {
                httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                LogRequest(httpWebRequest);
                using (Stream stream = await GetWebRequestStream(httpWebRequest))
                {
                    await this.WriteAsync(stream, buffer, buffer.Length);
                    using (HttpWebResponse webResponse = await GetWebResponse(httpWebRequest))
                    using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                        return await reader.ReadToEndAsync();
                }
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse response)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden || Token == null)
                    {
                        await Login(Server);
                        // An HttpWebRequest can be sent only once, so the retry needs a fresh one
                        // carrying the new token.
                        var newhttpWebRequest = await CreateWebRequest(httpWebRequest.RequestUri.AbsoluteUri);
                        newhttpWebRequest.Method = httpWebRequest.Method;
                        newhttpWebRequest.ContentType = httpWebRequest.ContentType;
                        newhttpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                        LogRequest(newhttpWebRequest);
                        using (Stream stream = await GetWebRequestStream(newhttpWebRequest)) {
                            await this.WriteAsync(stream, buffer, buffer.Length);
                            using (HttpWebResponse webResponse =
                                await GetWebResponse(newhttpWebRequest))
                            using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                                return await reader.ReadToEndAsync();
                        }
                    }
                }

                throw ex;
            }
        }

        /// <summary>
        /// Appends the token with a leading ampersand, so url must already have a query string; for
        /// example, "...file?method=list&amp;dir=%2F" gains "&amp;access_token=" followed by the
        /// token.
        /// </summary>
        public async Task<HttpWebRequest> CreateBaiduWebRequest(string url)
        {
            string prefix = String.Format("&access_token={0}", Token);
            return await CreateWebRequest(url + prefix);
        }

        /// <summary>
        /// A range of 0 fetches the whole body; any other value sends a Range header asking for
        /// bytes from that offset to the end, which OnDownloadStart uses to resume.
        /// </summary>
        public async Task<HttpWebResponse> GetBaiduWebResponse(string url, long range = 0)
        {
            var webRequest = await CreateBaiduWebRequest(url);
            if(range != 0)
                webRequest.AddRange(range);
            LogRequest(webRequest);
            return await GetWebResponse(webRequest);
        }

        /// <summary>
        /// Opens the body stream for one PUT chunk of at most OneDriveLargeFileLimit bytes,
        /// starting at transferItem.Transfered. The request is stored in transferItem.ExtraData,
        /// where it stays reachable after the stream is returned. On 401 or 403, or an empty Token,
        /// it logs in again and opens a fresh request once.
        /// </summary>
        public async Task<Stream> GetOneDriveUploadStream(string url, TransferItem transferItem)
        {
            try
            {
                long len = OneDriveLargeFileLimit;
                // Example: with Size 100,000,000 and Transfered 65,536,000, 34,464,000 bytes
                // remain, which is more than the limit, so len stays 32,768,000. With Transfered
                // 98,304,000, only 1,696,000 remain and len becomes that.
                if (transferItem.Size - transferItem.Transfered < OneDriveLargeFileLimit)
                {
                    len = transferItem.Size - transferItem.Transfered;
                }

                HttpWebRequest webRequest = await CreateWebRequest(url);
                webRequest.Method = "PUT";
                webRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                webRequest.KeepAlive = true;
                webRequest.ContentLength = len;
                // The byte range is inclusive; for the first case above it reads "bytes
                // 65536000-98303999/100000000".
                webRequest.Headers.Add("Content-Range", $"bytes { transferItem.Transfered}-{transferItem.Transfered + len - 1}/{transferItem.Size}");
                // With write buffering off, ContentLength must be set before the stream is opened,
                // which is done above from len.
                webRequest.AllowWriteStreamBuffering = false;
                webRequest.AllowReadStreamBuffering = false;
                transferItem.ExtraData = webRequest;
                LogRequest(webRequest);
                return await GetWebRequestStream(webRequest);
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse response)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden || Token == string.Empty)
                    {
                        await Login(Server);
                        HttpWebRequest newwebRequest = await CreateWebRequest(url);
                        newwebRequest.Method = "PUT";
                        newwebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                        newwebRequest.KeepAlive = true;
                        long len = Math.Min(OneDriveLargeFileLimit, transferItem.Size - transferItem.Transfered);
                        newwebRequest.ContentLength = len;
                        newwebRequest.Headers.Add("Content-Range", $"bytes { transferItem.Transfered}-{transferItem.Transfered + len - 1}/{transferItem.Size}");
                        transferItem.ExtraData = newwebRequest;
                        LogRequest(newwebRequest);
                        return await GetWebRequestStream(newwebRequest);
                    }
                }

                throw ex;
            }
        }

        /// <summary>
        /// The API reports a rejected token inside the JSON body as errno -6 rather than by HTTP
        /// status, so the body is parsed before it is returned. On -6 it logs in once and repeats
        /// the GET, returning the second body without checking it.
        /// </summary>
        public async Task<string> GetBaiduResponseString(string url)
        {
            using (var response = await GetBaiduWebResponse(url))
            {
                string responseBody = await ReadResponseBody(response);
                var checkResponse = JsonConvert.DeserializeObject<CheckResponse>(responseBody);

                if (checkResponse.errno == -6) //身份验证失败
                {
                    await Login(Server);

                    using (var newresponse = await GetBaiduWebResponse(url))
                    {
                        return await ReadResponseBody(newresponse);
                    }
                }
                else
                {
                    return responseBody;
                }
            }
        }

        /// <summary>
        /// Applies the same errno -6 check to a POST that sends buffer as the form body; the retry
        /// builds and writes a new request because the first one cannot be resent.
        /// </summary>
        public async Task<string> GetBaiduResponseString(string url, byte[] buffer)
        {
            var httpWebRequest = await CreateBaiduWebRequest(url);
            httpWebRequest.Method = "POST";

            // Closing the request stream before asking for the response completes the body upload.
            Stream stream = await GetWebRequestStream(httpWebRequest);
            await this.WriteAsync(stream, buffer, buffer.Length);
            stream.Close();

            using (HttpWebResponse response = await GetWebResponse(httpWebRequest))
            {
                string responseBody = await ReadResponseBody(response);
                var checkResponse = JsonConvert.DeserializeObject<CheckResponse>(responseBody);

                if (checkResponse.errno == -6) //身份验证失败
                {
                    await Login(Server);
                    httpWebRequest = await CreateBaiduWebRequest(url);
                    httpWebRequest.Method = "POST";

                    stream = await GetWebRequestStream(httpWebRequest);
                    await this.WriteAsync(stream, buffer, buffer.Length);
                    stream.Close();

                    using (var newresponse = await GetWebResponse(httpWebRequest))
                    {
                        return await ReadResponseBody(newresponse);
                    }
                }
                else
                {
                    return responseBody;
                }
            }
        }

        /// <summary>
        /// Any nonzero errno becomes RushDirectoryNotFoundException, and a missing list gives an
        /// empty result. Each file's fs_id is cached under dir plus name for later size, download
        /// and delete lookups.
        /// </summary>
        public override async Task<List<RushFileInfo>> ListDir(string dir)
        {
            List<RushFileInfo> data = new List<RushFileInfo>();

            var url = $"https://pan.baidu.com/rest/2.0/xpan/file?method=list&dir={WebUtility.UrlEncode(dir)}";
            ListResultResponse list = JsonConvert.DeserializeObject<ListResultResponse>(await GetBaiduResponseString(url));
            if (list.errno != 0)
                throw new RushDirectoryNotFoundException();
            if (list.list != null)
                foreach (FileMetadata item in list.list)
                {
                    RushFileInfo itemInfo = new RushFileInfo();
                    itemInfo.Name = item.server_filename;
                    itemInfo.Size = item.size;

                    // server_mtime counts seconds since the Unix epoch; the epoch is moved to
                    // local time and each second is scaled to 10,000,000 ticks, so server_mtime
                    // 86400 yields one day after the local-time epoch.
                    DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
                    DateTime dateTime = new DateTime(item.server_mtime * 10000000 + startTime.Ticks);
                    itemInfo.LastWriteTime = dateTime;

                    if (item.isdir)
                        itemInfo.Dir = true;
                    else
                        AddToDict(dir + item.server_filename, item.fs_id.ToString());
                    data.Add(itemInfo);
                }
            return data;
        }

        /// <summary>
        /// Splits the redirect query into name=value pairs, POSTs the code to the token endpoint
        /// and stores the returned access token in Token. Returns false when there is no query,
        /// when any pair lacks an equals sign, or when error_description is present; returns true
        /// after a completed exchange.
        /// </summary>
        protected override async Task<bool> GetTokenFromUri(Uri uri)
        {
            string q = uri.Query;
            string code = "";


            int startIndex = q.IndexOf("?");
            if (startIndex == -1)
                return false;
            q = q.Substring(startIndex);
            // The query keeps its leading question mark, so the first pair's name is "?code":
            // "?code=abc&state=x" splits into "?code=abc" and "state=x", and the first case below
            // matches it. Other names are ignored.
            string[] queries = q.Split('&');
            foreach (string item in queries)
            {
                string[] items = item.Split('=');
                if (items.Length < 2)
                    return false;
                switch (items[0])
                {
                    case "?code":
                        code = items[1];
                        break;
                    case "error_description":
                        Log(LogLevel.Error, WebUtility.UrlDecode(items[1]));
                        return false;
                }
            }

            HttpWebRequest client =
                await CreateWebRequest("https://openapi.baidu.com/oauth/2.0/token");
            client.Method = "POST";
            client.ContentType = "application/x-www-form-urlencoded";
            string strFiled = $"client_id={_clientId}&redirect_uri={WebUtility.UrlEncode(RedirectUrl)}&code={code}&grant_type=authorization_code&client_secret={ClientSecret}";
            client.ContentLength = strFiled.Length;
            LogRequest(client);
            Stream stream = await GetWebRequestStream(client);
            await WriteAsync(stream, System.Text.Encoding.UTF8.GetBytes(strFiled), strFiled.Length);
            stream.Close();

            using (HttpWebResponse response = await GetWebResponse(client))
            {
                TokenInfo msg = JsonConvert.DeserializeObject<TokenInfo>(await ReadResponseBody(response));
                Token = msg.Access_token;
                return true;
            }
        }

        /// <summary>
        /// Sends a form body holding isdir=1 and the URL-encoded path to the create endpoint; a
        /// nonzero errno becomes an exception with a localized message.
        /// </summary>
        public override async Task CreateDirectory(string dirname)
        {
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes("isdir=1&path=" + WebUtility.UrlEncode(dirname));
            FileManagerResponse response = JsonConvert.DeserializeObject<FileManagerResponse>(await GetBaiduResponseString("https://pan.baidu.com/rest/2.0/xpan/file?method=create", buffer));
            if (response.errno != 0)
                throw new Exception(Options.Lang[L.CREATE_DIRECTORY] + $" {dirname} " + Options.Lang[L.FAILED]);
        }

        public override async Task DeleteDir(string remoteName, bool permanent = false)
        {
            // The API takes a JSON array of paths, so the single name is wrapped in a one-element
            // list, serialized, URL-encoded and sent as the filelist field along with async=0.
            var filelist = JsonConvert.SerializeObject(new List<string> {remoteName}, jsonSerializerSettings);
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes("async=0&filelist=" + WebUtility.UrlEncode(filelist));
            string strResponse = await GetBaiduResponseString("https://pan.baidu.com/rest/2.0/xpan/file?method=filemanager&opera=delete", buffer);
            FileManagerResponse response = JsonConvert.DeserializeObject<FileManagerResponse>(strResponse);
            if (response.errno != 0)
                throw new Exception(Options.Lang[L.DELETE_DIRECTORY] + $" {remoteName} " + Options.Lang[L.FAILED]);
            
            // Runs only after errno 0 and drops the cached ids of every path that starts with the
            // folder name.
            RemoveFromDictStartWith(remoteName);
        }

        public override async Task DeleteFile(string remoteName, bool permanent = false)
        {
            var filelist = JsonConvert.SerializeObject(new List<string> { remoteName }, jsonSerializerSettings);
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes("async=0&filelist=" + WebUtility.UrlEncode(filelist));
            string strResponse = await GetBaiduResponseString("https://pan.baidu.com/rest/2.0/xpan/file?method=filemanager&opera=delete", buffer);
            FileManagerResponse response = JsonConvert.DeserializeObject<FileManagerResponse>(strResponse);
            if (response.errno != 0)
                throw new Exception(Options.Lang[L.DELETE_FILE] + $" {remoteName} " + Options.Lang[L.FAILED]);
            // Evicts only this exact path's cached id.
            RemoveFromDict(remoteName);
        }

        /// <summary>
        /// Looks up the file's fs_id in the cache and, on a miss, lists the parent directory to
        /// refill it. Returns -1 if the file is still unknown or the metadata call reports an
        /// error; otherwise returns the size of the first metadata entry.
        /// </summary>
        protected override async Task<long> GetServerFileSize(string filename)
        {
            string id = string.Empty;
            if (ContainsKey(filename))
            {
                // fsids is given as a bracketed list, so id 123 becomes "[123]".
                id = "[" + GetIdFromDict(filename) + "]";
            }
            else
            {
                await ListDir(filename.GetPathPrefix());
                if (ContainsKey(filename)) {
                    id = "[" + GetIdFromDict(filename) + "]";
                } else {
                    return -1;
                }
            }

            ListResultResponse list = JsonConvert.DeserializeObject<ListResultResponse>(await GetBaiduResponseString("https://pan.baidu.com/rest/2.0/xpan/multimedia?method=filemetas&fsids=" + id));
            if (list.errno != 0)
            {
                return -1;
            }
            else
            {
                return list.list[0].size;
            }
        }
        
        /// <summary>
        /// Resolves the fs_id the same way as GetServerFileSize but throws when it is missing. It
        /// then asks for metadata with dlink=1 to get a download link and opens that link starting
        /// at transferItem.Transfered; the returned stream belongs to _response.
        /// </summary>
        public override async Task<Stream> OnDownloadStart(TransferItem transferItem)
        {
            string id = string.Empty;
            if (ContainsKey(transferItem.SourceName)) {
                id = "[" + GetIdFromDict(transferItem.SourceName) + "]";
            } else {
                await ListDir(transferItem.SourceName.GetPathPrefix());
                if (ContainsKey(transferItem.SourceName)) {
                    id = "[" + GetIdFromDict(transferItem.SourceName) + "]";
                } else {
                    throw new Exception(Options.Lang[L.INVALID_SERVER_PATH] + $" {transferItem.SourceName} ");
                }
            }

            ListResultResponse list = JsonConvert.DeserializeObject<ListResultResponse>(await GetBaiduResponseString("https://pan.baidu.com/rest/2.0/xpan/multimedia?method=filemetas&dlink=1&fsids=" + id));
            // A null list is treated as an error, so list[0] below is never read from a missing
            // list.
            if (list.errno != 0 || list.list == null)
                throw new Exception(Options.Lang[L.INVALID_SERVER_PATH] + $" {transferItem.SourceName} ");

            _response = await GetBaiduWebResponse(list.list[0].dlink, transferItem.Transfered);
            var headers = _response.Headers;
            if (headers[HttpResponseHeader.ContentLength] != null)
            {
                // Content-Length covers only the remaining bytes, so Size is rebuilt by adding the
                // offset: resuming at 1,000 with 500 bytes left gives 1,500. Without the header,
                // Size keeps its earlier value.
                transferItem.Size = transferItem.Transfered + Convert.ToInt64(headers[HttpResponseHeader.ContentLength]);
            }
            
            return _response.GetResponseStream();
        }

        public override async Task<TransferFileInfo> GetUploadFileInfo(string filename)
        {
             return await base.GetUploadFileInfo(filename);
        }

        public override async Task<Stream> OnUploadStart(TransferItem transferItem)
        {
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes($"isdir=0&block_list=[\"\",\"\"]&autoinit=1&path={WebUtility.UrlEncode(transferItem.TargetName)}&size={transferItem.Size}");
            await GetBaiduResponseString("https://pan.baidu.com/rest/2.0/xpan/file?method=precreate", buffer);
            return null;
        }
        public override async Task<Stream> OnUploadContinue(TransferItem transferItem)
        {
            return null;
        }

        public override async Task OnUploadFinish(TransferItem transferItem)
        {
        }

        public override bool AllowUpload(string dir, bool isLocal)
        {
            return isLocal;
        }

        /// <summary>
        /// Files larger than OneDriveLargeFileLimit report that limit and others report 0, so
        /// 50,000,000 bytes gives 32,768,000 and 10,000,000 gives 0.
        /// </summary>
        public override long GetUploadContinueSize(TransferItem transferItem)
        {
            if(transferItem.Size > OneDriveLargeFileLimit)
                return OneDriveLargeFileLimit;
            return 0;
        }

        /// <summary>
        /// Renames through a move operation: path is the old name without a trailing slash, dest is
        /// the new name's parent and newname is its last part. A trailing slash on oldname drops
        /// every cached id under it; otherwise only that one entry is dropped. The new name enters
        /// the cache only through a later ListDir.
        /// </summary>
        public override async Task RenameFile(string oldname, string newname)
        {
            
            Request.RenameFile file = new Request.RenameFile();
            file.path = oldname.TrimEnd('/');
            file.dest = newname.GetPathPrefix();
            file.newname = newname.GetPathLastPart();
            
            var filelist = JsonConvert.SerializeObject(new List<Request.RenameFile> { file }, jsonSerializerSettings);
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes("async=0&filelist=" + WebUtility.UrlEncode(filelist));
            string strResponse = await GetBaiduResponseString("https://pan.baidu.com/rest/2.0/xpan/file?method=filemanager&opera=move", buffer);
            FileManagerResponse response = JsonConvert.DeserializeObject<FileManagerResponse>(strResponse);
            if (response.errno != 0)
                throw new Exception(Options.Lang[L.RENAME_FILE] + $" {oldname} " + Options.Lang[L.FAILED]);
            if(oldname.EndsWith("/"))
                RemoveFromDictStartWith(oldname);
            else
                RemoveFromDict(oldname);
        }
        /// <summary>
        /// Masks everything from the first "Authorization" to the end of the log text, so anything
        /// logged after that header is hidden too; text without that word comes back unchanged.
        /// </summary>
        protected override string PasswordHeaderFilter(String log)
        {
            // Authorization: bearer xxxxx
            if (log.IndexOf("Authorization") != -1)
            {
                String Authorization = log.Substring(log.IndexOf("Authorization"));
                return log.Replace(Authorization, @"Authorization: ************************");
            }
            else
            {
                return log;
            }
        }
    }
}
