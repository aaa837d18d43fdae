/*
 * Presents Google Drive, which addresses items by ID, as a slash-separated file tree for the
 * transfer client's list, create, rename, delete, download and upload operations. A static cache
 * maps each path (prefixed with the server key) to a Drive ID. Listings and create or upload
 * responses fill it, and operations resolve a path through ContainsKey, then GetIDFromServer, then
 * GetIdFromDict before building a request URL. The root shows the virtual folders "My drive"
 * (mapped to the "root" alias) and "Shared with me", while paths under "/Shared drive/" use the
 * shared-drive endpoints. Every request helper retries once after OAuthLogin on a 401 or an empty
 * token, and uploads send resumable-session chunks of up to 5 MiB through a request kept on
 * TransferItem.ExtraData.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Protocol.GoogleDrive.Request;
using FTPRushCore.Protocol.GoogleDrive.Response;
using Newtonsoft.Json;

namespace FTPRushCore.Protocol.GoogleDrive
{
    [Protocol("GoogleDrive", ServerProtocol.GoogleDrive)]
    public class GoogleDriveService : OAuthWebClient
    {
        #region Static Members
        /// <summary>
        /// Names of the top-level virtual folders; they are never sent to the server as item names.
        /// </summary>
        private const string SHARED_WITH_ME = "Shared with me";
        private const string SHARED_DRIVE = "Shared drive";
        private const string MY_DRIVE = "My drive";

        /// <summary>
        /// Slash-wrapped forms compared literally against full directory paths, so "/My drive/"
        /// matches but "/My drive" without the trailing slash does not.
        /// </summary>
        private const string SHARED_WITH_ME_DIR = "/" + SHARED_WITH_ME + "/";
        private const string SHARED_DRIVE_DIR = "/" + SHARED_DRIVE + "/";
        private const string MY_DRIVE_DIR = "/" + MY_DRIVE + "/";

        /// <summary>
        /// Static, so it is shared by every instance; it maps server key plus path to a semaphore
        /// marking a folder creation in progress. All reads and writes go through _list_lock,
        /// because a plain Dictionary is not thread-safe.
        /// </summary>
        private static Dictionary<string, SemaphoreSlim> _lockfiles_list = new Dictionary<string, SemaphoreSlim>();
        private static readonly object _list_lock = new Object();

        /// <summary>
        /// big file chunk len = 5 * 1024 * 1024, see https://developers.google.com/drive/api/v3/performance#partial
        /// </summary>
        private const long GoogleLargeFileLimit = 5 * 1024 * 1024;

        private Newtonsoft.Json.JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings()
        {
            StringEscapeHandling = StringEscapeHandling.EscapeNonAscii
        };

        #endregion

        #region File Dictionary

        /// <summary>
        /// Static and concurrent, so all connections share one cache; GenerateKey keeps them apart.
        /// Directory keys end in "/" and file keys do not, so "/a/b/" and "/a/b" are separate
        /// entries.
        /// </summary>
        private static IDictionary<string, string> _IDdict = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

        private string GenerateKey(string pathname)
        {
            // The server key and path are joined with no separator; every cache and lock lookup
            // goes through here, so two accounts listing the same path never share an ID.
            return Server.GetKey() + pathname;
        }

        private void AddToDict(string pathname, string id)
        {
            string key = GenerateKey(pathname);
            // Overwrites any earlier ID for the path, so relisting after a server-side change
            // replaces stale entries but never removes vanished ones.
            _IDdict[key] = id;
        }

        private void RemoveFromDict(string pathname)
        {
            string key = GenerateKey(pathname);
            _IDdict.Remove(key);
        }

        private void RemoveFromDictStartWith(string pathname)
        {
            string key = GenerateKey(pathname);
            // Enumerates a snapshot of the keys so entries can be removed during the loop; the
            // prefix match drops the path and every cached descendant (for "/a/" it hits "/a/x"
            // and "/a/x/y/").
            foreach (string p in _IDdict.Keys.ToList())
            {
                if (p.StartsWith(key))
                {
                    _IDdict.Remove(p);
                }
            }
        }

        private bool ContainsKey(string pathname)
        {
            // The three virtual roots count as known without any cache entry, which lets
            // GetExistPath always stop at one of them for paths beneath.
            if (pathname == SHARED_WITH_ME_DIR || pathname == SHARED_DRIVE_DIR || pathname == MY_DRIVE_DIR)
            {
                return true;
            }
            string key = GenerateKey(pathname);
            return _IDdict.ContainsKey(key);
        }

        /// <summary>
        /// dir end with '/' or file 
        /// </summary>
        /// <param name="pathname"></param>
        /// <returns></returns>
        private string GetIdFromDict(string pathname)
        {
            // These two roots are groupings, not Drive items, so there is no ID to return; callers
            // reaching here with them get a path error.
            if (pathname == SHARED_WITH_ME_DIR || pathname == SHARED_DRIVE_DIR)
            {
                //no item id
                throw new Exception(Options.Lang[L.INVALID_SERVER_PATH] + $" {pathname} ");
            }

            if (pathname == MY_DRIVE_DIR)
            {
                // "root" is the Drive API alias for the user's own top folder, so "/My drive/"
                // never needs a cache entry.
                return "root";
            }

            // The indexer throws KeyNotFoundException for an unknown path, which is why callers
            // check ContainsKey or GetIDFromServer first.
            return _IDdict[GenerateKey(pathname)];
        }

        //main ops
        /// <summary>
        /// just get the id of request name
        /// no folder id will be ignored
        /// </summary>
        /// <param name="remoteName"></param>
        /// <returns></returns>
        protected async Task<bool> GetIDFromServer(string remoteName)
        {
            // The bare root has no ID of its own.
            if (remoteName == "/")
            {
                return false;
            }

            // Finds the deepest cached ancestor. Example: with only the virtual roots known, "/My
            // drive/a/b/c.txt" yields "/My drive/", lastPart "a/b/c.txt" and pathList [a, b,
            // c.txt].
            string existPath = GetExistPath(remoteName);
            if (existPath == remoteName)
            {
                //check success, remoteName have id
                return true;
            }

            //remove existing part
            string lastPart = remoteName.Substring(existPath.Length);
            // Records whether the target is a directory so the final key is built in the same form
            // ListDir stores (trailing "/" for folders).
            bool isPath = lastPart.EndsWith("/");
            //remove the / end
            lastPart = lastPart.TrimEnd(new char[] { '/' });

            //reuqest the parent path
            string[] pathList = lastPart.Split(new char[] { '/' });

            // A path with no cached ancestor (GetExistPath returned "/") fails here, since "/"
            // itself is never cached.
            string pathName = existPath;
            //check exist part have id
            if (ContainsKey(pathName))
            {
                // Listing the known ancestor caches all of its children, including the next level
                // of the target path.
                await ListDir(pathName);
            }
            else
            {
                return false;
            }

            // Walks every segment except the last, listing each level; continuing the example, it
            // lists "/My drive/a/" and then "/My drive/a/b/", and stops with false at the first
            // level that the previous listing did not return.
            for (int i = 0; i < pathList.Count() - 1; i++)
            {
                pathName = pathName + pathList[i] + "/";
                if (ContainsKey(pathName))
                {
                    //have parent id
                    await ListDir(pathName);
                }
                else
                {
                    //no parent id
                    return false;
                }
            }

            if (isPath)
            {
                pathName = pathName + pathList.Last() + "/";
            }
            else
            {
                pathName = pathName + pathList.Last();
            }

            // True only if the final listing produced an entry for the exact path, so a file asked
            // for with a trailing slash, or a folder without one, is not found.
            return ContainsKey(pathName);
        }
        #endregion

        #region File Lock
        /// <summary>
        /// Returns false after registering a new one-count semaphore for the path and taking it, so
        /// later callers block. Returns true if another call already holds it: it waits until that
        /// holder calls RemoveLockFile, then releases at once so other waiters also proceed.
        /// Internal_CreateDirectory reads true as the folder having just been created by someone
        /// else.
        /// </summary>
        private async Task<bool> AddLockFile(string pathname)
        {
            string key = GenerateKey(pathname);
            SemaphoreSlim single = new SemaphoreSlim(1, 1);
            SemaphoreSlim ret_single = single;
            bool ret = false;

            // Check and insert happen under one lock so two callers cannot both register a
            // semaphore for the same key.
            lock (_list_lock)
            {
                if (_lockfiles_list.ContainsKey(key))
                {
                    //have lock file
                    ret_single = _lockfiles_list[key];
                    ret = true;
                }
                else
			    {
                    _lockfiles_list.Add(key, single);
                }
            }

            // For a new entry this takes the fresh semaphore without blocking; for an existing
            // entry it suspends until the creator releases.
            await ret_single.WaitAsync();
            if (ret)
                ret_single.Release();

            return ret;
        }

        /// <summary>
        /// Releasing wakes one waiter, whose own Release passes the signal on; removing the key
        /// makes later callers start fresh instead of waiting on a finished creation.
        /// </summary>
        private void RemoveLockFile(string pathname)
        {
            string key = GenerateKey(pathname);
            lock (_list_lock)
            {
                if (_lockfiles_list.ContainsKey(key))
                {
                    _lockfiles_list[key].Release();
                    _lockfiles_list.Remove(key);
                }
            }
        }

        /// <summary>
        /// Waits for an in-progress creation of the same path without registering one, then
        /// releases straight away so other waiters are not left blocked.
        /// </summary>
        private async Task WaitFile(string pathname)
        {
            string key = GenerateKey(pathname);
            SemaphoreSlim single = null;
            lock (_list_lock)
            {
                if (_lockfiles_list.ContainsKey(key))
                    single = _lockfiles_list[key];
            }

            if (single != null)
            {
                await single.WaitAsync();
                single.Release();
            }
        }

        #endregion

        #region authorize server
        /// <summary>
        /// Local loopback redirect where the authorization response arrives; the same value goes
        /// into GetStartUri and the token exchange, since the two must match.
        /// </summary>
        protected override string RedirectUrl
        {
            get
            {
                return "http://localhost:5490";
            }
        }

        /// <summary>
        /// Extracts the authorization code from the redirect query, exchanges it at the token
        /// endpoint, stores the access token in Token and the refresh token on Server, and returns
        /// true. It returns false if the query is missing, any pair lacks "=", or the redirect
        /// carries an error.
        /// </summary>
        protected async override Task<bool> GetTokenFromUri(Uri uri)
        {
            string query = uri.Query;
            string code = "";

            // Uri.Query keeps its leading "?", so the first pair's name is read as "?code", which
            // is what the switch matches.
            int index = query.IndexOf("?");
            if (index == -1)
                return false;
            query = query.Substring(index);

            foreach (string s in query.Split(new char[] { '&' }))
            {
                string[] p = s.Split(new char[] { '=' });
                if (p.Length < 2)
                    return false;
                switch (p[0])
                {
                    case "?code":
                        code = p[1];
                        break;
                    // The error text arrives URL-encoded and is decoded only for logging; the flow
                    // stops without requesting a token.
                    case "error_description":
                        Log(LogLevel.Error, WebUtility.UrlDecode(p[1]));
                        return false;
                }
            }

            var request = await CreateWebRequest("https://oauth2.googleapis.com/token");
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // The redirect address is URL-encoded here because it sits inside a form body, while
            // the code is sent as received.
            string strFiled = $"client_id={Rush.GoogleDriveClientID}&redirect_uri={WebUtility.UrlEncode(RedirectUrl)}&code={code}&grant_type=authorization_code&client_secret={Rush.GoogleDriveSecret}";
            request.ContentLength = strFiled.Length;
            LogRequest(request);

            var stream = await GetWebRequestStream(request);
            await WriteAsync(stream, Encoding.UTF8.GetBytes(strFiled), strFiled.Length);

            using (var response = await GetWebResponse(request))
            {
                string textResponse = await ReadResponseBody(response);
                var tokenInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<TokenInfo>(textResponse);
                Token = tokenInfo.Access_token;
                // Kept on Server so RefreshToken can obtain a new access token later.
                Server.RefreshToken = tokenInfo.Refresh_token;
                return true;
            }
        }

        /// <summary>
        /// Uses the stored refresh token to get a new access token, leaving the refresh token
        /// unchanged.
        /// </summary>
        protected async override Task<bool> RefreshToken()
        {
            try
            {
                var request = await CreateWebRequest("https://oauth2.googleapis.com/token");
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                string strFiled = $"client_id={Rush.GoogleDriveClientID}&refresh_token={Server.RefreshToken}&grant_type=refresh_token&client_secret={Rush.GoogleDriveSecret}";
                request.ContentLength = strFiled.Length;
                LogRequest(request);

                var stream = await GetWebRequestStream(request);
                await WriteAsync(stream, Encoding.UTF8.GetBytes(strFiled), strFiled.Length);

                using (var response = await GetWebResponse(request))
                {
                    string textResponse = await ReadResponseBody(response);
                    var tokenInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<TokenInfo>(textResponse);
                    Token = tokenInfo.Access_token;
                    return true;
                }
            }
            catch (RushCancelException)
            {
                throw;
            }
            catch (TimeoutException)
            {
                throw;
            }
            catch (WebException e)
            {
                //maybe need relogin
                if (e.Status == WebExceptionStatus.NameResolutionFailure ||
                    e.Status == WebExceptionStatus.KeepAliveFailure ||
                    e.Status == WebExceptionStatus.ConnectFailure ||
                    e.Status == WebExceptionStatus.ReceiveFailure ||
                    e.Status == WebExceptionStatus.SendFailure ||
                    e.Status == WebExceptionStatus.ProtocolError ||
                    e.Status == WebExceptionStatus.ConnectionClosed)
                {
                    throw;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override Uri GetStartUri()
        {
            // Asks for offline access, which is what makes the later token response include a
            // refresh token.
            return new Uri($"https://accounts.google.com/o/oauth2/v2/auth?access_type=offline&scope=https://www.googleapis.com/auth/drive.file https://www.googleapis.com/auth/drive.appdata&client_id={Rush.GoogleDriveClientID}&response_type=code&redirect_uri={RedirectUrl}&flowName=GeneralOAuthFlow");
        }
        #endregion

        #region request api
        /// <summary>
        /// Sends a PATCH with an optional JSON body and returns the response undisposed, so callers
        /// must dispose it. On a 401, or when Token is empty, it logs in again and builds a new
        /// request with the fresh bearer token; any other failure, or a second failure, propagates.
        /// </summary>
        public async Task<HttpWebResponse> PatchReqeust(string url, byte[] buffer)
        {
            try
            {
                var request = await CreateWebRequest(url);
                request.Method = "PATCH";
                request.ContentType = "application/json; charset=UTF-8";
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                // With a null buffer no body is written and the request is not logged.
                if (buffer != null)
                {
                    LogRequest(request);
                    var stream = await GetWebRequestStream(request);
                    await WriteAsync(stream, buffer, buffer.Length);
                }

                return await GetWebResponse(request);
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse r)
                {
                    if (r.StatusCode == HttpStatusCode.Unauthorized || Token == string.Empty)
                    {
                        //need relogin
                        await OAuthLogin();

                        // A new request is built because the first one has already been sent.
                        var request = await CreateWebRequest(url);
                        request.Method = "PATCH";
                        request.ContentType = "application/json; charset=UTF-8";
                        request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                        if (buffer != null)
                        {
                            LogRequest(request);
                            var stream = await GetWebRequestStream(request);
                            await WriteAsync(stream, buffer, buffer.Length);
                        }

                        return await GetWebResponse(request);
                    }
                }
                throw ex;
            }
        }

        /// <summary>
        /// Same retry pattern as PatchReqeust but with POST; used for creating folders and shared
        /// drives and for starting resumable upload sessions, whose responses carry the session
        /// address in Location.
        /// </summary>
        public async Task<HttpWebResponse> PostReqeust(string url, byte[] buffer)
        {
            try
            {
                var request = await CreateWebRequest(url);
                request.Method = "POST";
                request.ContentType = "application/json; charset=UTF-8";
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                if (buffer != null)
                {
                    LogRequest(request);
                    var stream = await GetWebRequestStream(request);
                    await WriteAsync(stream, buffer, buffer.Length);
                }

                return await GetWebResponse(request);
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse r)
                {
                    if (r.StatusCode == HttpStatusCode.Unauthorized || Token == string.Empty)
                    {
                        //need relogin
                        await OAuthLogin();

                        var request = await CreateWebRequest(url);
                        request.Method = "POST";
                        request.ContentType = "application/json; charset=UTF-8";
                        request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                        if (buffer != null)
                        {
                            LogRequest(request);
                            var stream = await GetWebRequestStream(request);
                            await WriteAsync(stream, buffer, buffer.Length);
                        }

                        return await GetWebResponse(request);
                    }
                }
                throw ex;
            }
        }

        /// <summary>
        /// Sends a request the caller has already built, such as an upload chunk whose body was
        /// written through GetGoogleDriveUploadStream. On 401 it updates the bearer header and
        /// sends the same request object again.
        /// </summary>
        public async Task<HttpWebResponse> GetGoogleDriveWebResponse(HttpWebRequest httpWebRequest)
        {
            try
            {
                httpWebRequest.Method = "GET";
                httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                LogRequest(httpWebRequest);
                return await GetWebResponse(httpWebRequest);
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse r)
                {
                    if (r.StatusCode == HttpStatusCode.Unauthorized || Token == string.Empty)
                    {
                        //need relogin
                        await OAuthLogin();
                        httpWebRequest.Method = "GET";
                        httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                        LogRequest(httpWebRequest);
                        return await GetWebResponse(httpWebRequest);
                    }
                }
                throw ex;
            }
        }

        /// <summary>
        /// Builds and sends a GET; a nonzero range adds a Range header asking for bytes from that
        /// offset to the end, which OnDownloadStart uses to resume. Zero fetches the whole item.
        /// </summary>
        public async Task<HttpWebResponse> GetGoogleDriveWebResponse(string url, byte[] buffer, long range)
        {
            try
            {
                var request = await CreateWebRequest(url);
                request.Method = "GET";
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                if (buffer != null)
                {
                    var stream = await GetWebRequestStream(request);
                    await WriteAsync(stream, buffer, buffer.Length);
                }

                if (range != 0)
                {
                    request.AddRange(range);
                }

                LogRequest(request);

                return await GetWebResponse(request);
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse r)
                {
                    if (r.StatusCode == HttpStatusCode.Unauthorized || Token == string.Empty)
                    {
                        //need relogin
                        await OAuthLogin();

                        var request = await CreateWebRequest(url);
                        request.Method = "GET";
                        request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                        if (buffer != null)
                        {
                            var stream = await GetWebRequestStream(request);
                            await WriteAsync(stream, buffer, buffer.Length);
                        }

                        if (range != 0)
                        {
                            request.AddRange(range);
                        }

                        LogRequest(request);


                        return await GetWebResponse(request);
                    }
                }
                throw ex;
            }

        }

        /// <summary>
        /// Returns the body text of a DELETE; DeleteDir and DeleteFile treat any non-empty text as
        /// failure, because a successful delete returns no body.
        /// </summary>
        public async Task<string> DeleteGoogleDriveWebResponseText(string url)
        {
            try
            {
                var request = await CreateWebRequest(url);
                request.Method = "DELETE";
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;

                LogRequest(request);

                return await GetWebResponseText(request);
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse r)
                {
                    if (r.StatusCode == HttpStatusCode.Unauthorized || Token == string.Empty)
                    {
                        //need relogin
                        await OAuthLogin();

                        var request = await CreateWebRequest(url);
                        request.Method = "DELETE";
                        request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;

                        LogRequest(request);

                        return await GetWebResponseText(request);
                    }
                }
                throw ex;
            }
        }

        /// <summary>
        /// Sends a bodiless PUT with ContentLength 0; GetUploadFileInfo sends it to a session
        /// address and reads 200/201 as finished or 308 as partial.
        /// </summary>
        public async Task<HttpWebResponse> PutGoogleDriveWebResponse(string url)
        {
            try
            {
                var request = await CreateWebRequest(url);
                request.Method = "PUT";
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                request.ContentLength = 0;

                LogRequest(request);
                return await GetWebResponse(request);
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse r)
                {
                    if (r.StatusCode == HttpStatusCode.Unauthorized || Token == string.Empty)
                    {
                        //need relogin
                        await OAuthLogin();

                        var request = await CreateWebRequest(url);
                        request.Method = "PUT";
                        request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                        request.ContentLength = 0;

                        LogRequest(request);
                        return await GetWebResponse(request);
                    }
                }
                throw ex;
            }
        }

        /// <summary>
        /// Opens the body stream for the next chunk of a resumable upload and stores the request on
        /// transferItem.ExtraData; its response is read later by OnUploadContinue or
        /// OnUploadFinish.
        /// </summary>
        public async Task<Stream> GetGoogleDriveUploadStream(string url, TransferItem transferItem)
        {
            // The chunk length is the smaller of 5 MiB and the bytes left. Example: Size 12582912
            // and Transfered 10485760 leave 2097152, so length is 2097152 and Content-Range is
            // "bytes 10485760-12582911/12582912".
            long length = GoogleLargeFileLimit;
            if (transferItem.Size - transferItem.Transfered < GoogleLargeFileLimit)
            {
                length = transferItem.Size - transferItem.Transfered;
            }

            try
            {
                var request = await CreateWebRequest(url);
                request.Method = "PUT";
                request.KeepAlive = true;
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                request.ContentLength = length;
                // The header is left off only when the range would end at or before byte 0, i.e.
                // an empty file (0+0-1 = -1) or a one-byte file (0+1-1 = 0).
                if (transferItem.Transfered + length - 1 > 0)
                {
                    request.Headers.Add("Content-Range", $"bytes {transferItem.Transfered}-{transferItem.Transfered + length - 1}/{transferItem.Size}");
                }

                // With buffering off, bytes go to the network as written, so the caller must write
                // exactly ContentLength bytes before the response is requested.
                request.AllowWriteStreamBuffering = false;
                request.AllowReadStreamBuffering = false;
                transferItem.ExtraData = request;
                LogRequest(request);
                return await GetWebRequestStream(request);
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse r)
                {
                    if (r.StatusCode == HttpStatusCode.Unauthorized || Token == string.Empty)
                    {
                        //need relogin
                        await OAuthLogin();

                        var request = await CreateWebRequest(url);
                        request.Method = "PUT";
                        request.KeepAlive = true;
                        request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                        request.ContentLength = length;
                        if (transferItem.Transfered + length - 1 > 0)
                        {
                            request.Headers.Add("Content-Range", $"bytes {transferItem.Transfered}-{transferItem.Transfered + length - 1}/{transferItem.Size}");
                        }

                        request.AllowWriteStreamBuffering = false;
                        request.AllowReadStreamBuffering = false;
                        transferItem.ExtraData = request;
                        LogRequest(request);
                        return await GetWebRequestStream(request);
                    }
                }
                throw ex;
            }
        }
        #endregion


        #region Common List/Create/Delete/Rename function
        /// <summary>
        /// At "/Shared drive/" itself it lists the user's shared drives as folders; below that it
        /// lists the children of a folder inside one drive, using that drive's ID as driveId.
        /// </summary>
        public async Task<List<RushFileInfo>> ListDir_SharedDrive(string dir)
        {
            List<RushFileInfo> ret = new List<RushFileInfo>();
            if (dir == SHARED_DRIVE_DIR)
            {
                string url = $"https://www.googleapis.com/drive/v3/drives";
                using (var response = await GetGoogleDriveWebResponse(url, null, 0))
                {
                    DriveItemList driveItemList = Newtonsoft.Json.JsonConvert.DeserializeObject<DriveItemList>(await ReadResponseBody(response), jsonSerializerSettings);

                    //list
                    foreach (var d in driveItemList.drives)
                    {
                        // Drives with the same name get numbered suffixes so each has its own
                        // path: three drives named "Team" appear as "Team", "Team(1)" and
                        // "Team(2)".
                        string name = d.name;
                        int k = 1;
                        while (ret.Exists(f => f.Name == name))
                        {
                            name = d.name + $"({k++})";
                        }

                        RushFileInfo file = new RushFileInfo();
                        file.Name = name;
                        file.ID = d.id;
                        file.Dir = true;

                        // Each drive is cached as a directory key, e.g. "/Shared drive/Team/",
                        // which later listings use as driveId.
                        AddToDict(dir + file.Name + "/", d.id);
                        ret.Add(file);
                    }

                    return ret;
                }
            }

            //other request
            string shareDriveName = dir.Substring(0, dir.IndexOf("/", SHARED_DRIVE_DIR.Length) + 1);
            // The drive is resolved before the folder so GetIdFromDict below cannot miss for
            // either; GetIDFromServer lists "/Shared drive/" when needed.
            if (!ContainsKey(shareDriveName))
            {
                //check exist part is id
                if (!await GetIDFromServer(shareDriveName))
                {
                    throw new RushDirectoryNotFoundException();
                }
            }

            if (!ContainsKey(dir))
            {
                //check exist part is id
                if (!await GetIDFromServer(dir))
                {
                    throw new RushDirectoryNotFoundException();
                }
            }

            //get data from server

            string idDrive = GetIdFromDict(shareDriveName);
            string id = GetIdFromDict(dir);
            // At the drive root, dir equals shareDriveName, so id and idDrive are the same and the
            // drive's top-level items are listed.
            string urlRequest = $"https://www.googleapis.com/drive/v3/files?corpora=drive&driveId={idDrive}&includeItemsFromAllDrives=true&supportsAllDrives=true&fields=nextPageToken,files(size,id,name,mimeType,modifiedTime,createdTime,viewedByMeTime)&q='{id}' in parents and trashed = false";

            ret = await GetFileListFromUrl(urlRequest, dir);

            return ret;
        }

        public async Task<List<RushFileInfo>> ListDir_SharedFile(string dir)
        {
            // Returns every item shared with the user as one flat list, caching each under
            // "/Shared with me/" plus its listed name.
            string url = $"https://www.googleapis.com/drive/v3/files?fields=nextPageToken,files(size,id,name,mimeType,modifiedTime,createdTime,viewedByMeTime)&q= sharedWithMe = true";
            return await GetFileListFromUrl(url, dir);
        }

        /// <summary>
        /// Reads one page, then follows nextPageToken until it is null, and caches each result
        /// under dir plus its shown name. A 409 Conflict becomes RushDirectoryNotFoundException;
        /// other errors propagate.
        /// </summary>
        private async Task<List<RushFileInfo>> GetFileListFromUrl(string url, string dir)
        {
            List<RushFileInfo> ret = new List<RushFileInfo>();
            try
            {
                using (var response = await GetGoogleDriveWebResponse(url, null, 0))
                {
                    FileItemList itemList = Newtonsoft.Json.JsonConvert.DeserializeObject<FileItemList>(await ReadResponseBody(response), jsonSerializerSettings);

                    //list
                    foreach (var r in itemList.files)
                    {
                        string name = r.name;
                        int j = 1;
                        // Names are made unique across all pages so far. Folders get "(n)" at the
                        // end; for files the suffix goes between the parts given by
                        // Rush.GetNameWithoutExt and Rush.GetExtName, so a second item split into
                        // "report" and "pdf" shows as "report(1).pdf".
                        while (ret.Exists(f => f.Name == name))
                        {
                            //rename
                            if (r.mimeType == "application/vnd.google-apps.folder")
                            {
                                name = r.name + $"({j++})";
                            }
                            else
                            {
                                name = Rush.GetNameWithoutExt(r.name) + $"({j++})" + "." + Rush.GetExtName(r.name);
                            }
                        }

                        RushFileInfo file = new RushFileInfo();
                        file.Name = name;
                        file.Size = r.size;
                        file.LastWriteTime = r.modifiedTime;
                        file.CreationTime = r.createdTime;
                        file.LastAccessTime = r.viewedByMeTime;
                        file.ID = r.id;

                        // Folders are cached with a trailing "/" and files without, matching the
                        // forms GetIDFromServer builds.
                        if (r.mimeType == "application/vnd.google-apps.folder")
                        {
                            file.Dir = true;
                            AddToDict(dir + file.Name + "/", r.id);
                        }
                        else
                        {
                            file.Dir = false;
                            AddToDict(dir + file.Name, r.id);
                        }

                        ret.Add(file);
                    }

                    // The same URL is reused with the token appended, so later pages keep the same
                    // filter and fields.
                    while (itemList.nextPageToken != null)
                    {
                        //has next  page
                        using (var res = await GetGoogleDriveWebResponse(url + "&pageToken=" + itemList.nextPageToken, null, 0))
                        {
                            itemList = Newtonsoft.Json.JsonConvert.DeserializeObject<FileItemList>(await ReadResponseBody(res), jsonSerializerSettings);

                            foreach (var r in itemList.files)
                            {
                                string name = r.name;
                                int j = 1;
                                // ret already holds earlier pages, so a name on page two is
                                // checked against page one as well.
                                while (ret.Exists(f => f.Name == name))
                                {
                                    //rename
                                    if (r.mimeType == "application/vnd.google-apps.folder")
                                    {
                                        name = r.name + $"({j++})";
                                    }
                                    else
                                    {
                                        name = Rush.GetNameWithoutExt(r.name) + $"({j++})" + "." + Rush.GetExtName(r.name);
                                    }
                                }

                                RushFileInfo file = new RushFileInfo();
                                file.Name = name;
                                file.Size = r.size;
                                file.LastWriteTime = r.modifiedTime;
                                file.CreationTime = r.createdTime;
                                file.LastAccessTime = r.viewedByMeTime;
                                file.ID = r.id;

                                if (r.mimeType == "application/vnd.google-apps.folder")
                                {
                                    file.Dir = true;
                                    AddToDict(dir + file.Name + "/", r.id);
                                }
                                else
                                {
                                    file.Dir = false;
                                    AddToDict(dir + file.Name, r.id);
                                }

                                ret.Add(file);
                            }
                        }
                    }

                    return ret;
                }
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse r)
                {
                    if (r.StatusCode == HttpStatusCode.Conflict)
                    {
                        throw new RushDirectoryNotFoundException();
                    }
                }
                throw ex;
            }
        }

        public override async Task<List<RushFileInfo>> ListDir(string dir)
        {
            List<RushFileInfo> ret = new List<RushFileInfo>();
            // The root is built locally with no request and no cache entries; "Shared drive" is
            // not shown here, yet paths under it are still handled below.
            if (dir == "/")
            {
                //顶级目录
                //构造2 个文件夹
                //这两个文件夹不要出现在ID搜索中
                RushFileInfo myDrive = new RushFileInfo();
                myDrive.Name = MY_DRIVE;
                myDrive.Dir = true;
                ret.Add(myDrive);

                RushFileInfo sharedFile = new RushFileInfo();
                sharedFile.Name = SHARED_WITH_ME;
                sharedFile.Dir = true;
                ret.Add(sharedFile);

                return ret;
            }

            // Everything under "/Shared drive/", including the drive list itself, needs
            // driveId-scoped queries.
            if (dir.StartsWith(SHARED_DRIVE_DIR))
            {
                return await ListDir_SharedDrive(dir);
            }

            // Only the exact "Shared with me" root is listed flat; deeper paths fall through to
            // the general branch and need cached IDs.
            if (dir == SHARED_WITH_ME_DIR)
            {
                return await ListDir_SharedFile(dir);
            }

            // A cache miss is resolved by listing ancestors; if that still fails, the directory is
            // reported missing.
            if (!ContainsKey(dir))
            {
                if (!await GetIDFromServer(dir))
                {
                    throw new RushDirectoryNotFoundException();
                }
            }

            string id = GetIdFromDict(dir);
            // For "/My drive/" the ID is the "root" alias, so the user's top-level items are
            // listed.
            string url = $"https://www.googleapis.com/drive/v3/files?fields=nextPageToken,files(size,id,name,mimeType,modifiedTime,createdTime,viewedByMeTime)&q='{id}' in parents and trashed = false";
            return await GetFileListFromUrl(url, dir);
        }

        /// <summary>
        /// Creates a single folder level whose parent must already resolve; CreateDirectory calls
        /// it top-down so each parent exists before its child.
        /// </summary>
        private async Task Internal_CreateDirectory(string dirname)
        {

            //check if have same lock file
            if (await AddLockFile(dirname))
                return;

            try
            {
                string dir = Rush.GetPathPrefix(dirname);

                //create folder by folder name
                var folder = new CreateFolder();

                // The parent is resolved by listing if uncached; an unresolvable parent aborts
                // with a path error before any request.
                if (!ContainsKey(dir))
                {
                    //check exist part is id
                    if (!await GetIDFromServer(dir))
                    {
                        throw new Exception(Options.Lang[L.INVALID_SERVER_PATH] + $" {dirname} ");
                    }
                }

                var parents = new List<string>();
                parents.Add(GetIdFromDict(dir));
                folder.parents = parents;
                folder.name = Rush.GetPathLastPart(dirname);
                folder.mimeType = "application/vnd.google-apps.folder";

                string folderJson = Newtonsoft.Json.JsonConvert.SerializeObject(folder);
                var data = Encoding.UTF8.GetBytes(folderJson);

                string urlCreate;
                // Items inside shared drives need supportsAllDrives=true or the API will not place
                // them there.
                if (dirname.StartsWith(SHARED_DRIVE_DIR))
                {
                    urlCreate = "https://www.googleapis.com/drive/v3/files?fields=id&supportsAllDrives=true";
                }
                else
                {
                    urlCreate = "https://www.googleapis.com/drive/v3/files?fields=id";
                }

                using (var response = await PostReqeust(urlCreate, data))
                {
                    string responseText = await ReadResponseBody(response);
                    FileItem item = Newtonsoft.Json.JsonConvert.DeserializeObject<FileItem>(responseText, jsonSerializerSettings);
                    // Caching the new ID under the full path (with trailing "/") is what lets the
                    // next level created by CreateDirectory find its parent without a listing.
                    AddToDict(dirname, item.id);
                }
            }
            finally
            {
                //remove lock file
                RemoveLockFile(dirname);
            }
        }

        /// <summary>
        /// find exist part
        /// </summary>
        /// <param name="dirname"></param>
        /// <returns></returns>
        private string GetExistPath(string dirname)
        {
            while (dirname != string.Empty && dirname != "/")
            {
                if (ContainsKey(dirname))
                {
                    return dirname;
                }
                dirname = Rush.GetPathPrefix(dirname);
            }
            return "/";
        }

        /// <summary>
        /// Waits for any in-progress creation of the same path before checking, so the check does
        /// not run while that folder is being made.
        /// </summary>
        public override async Task<bool> DirectoryExist(string remotePath)
        {
            await WaitFile(remotePath);
            return await base.DirectoryExist(remotePath);
        }

        /// <summary>
        /// Creates a new shared drive named after the last path part and caches its ID under the
        /// given path.
        /// </summary>
        private async Task CreateSharedDrive(string dirname)
        {
            var folder = new DriveItem();
            folder.name = Rush.GetPathLastPart(dirname);
            string folderJson = Newtonsoft.Json.JsonConvert.SerializeObject(folder);
            var data = Encoding.UTF8.GetBytes(folderJson);

            //申请一个新id
            string unid = Convert.ToBase64String(Encoding.Default.GetBytes(Rush.GetPathLastPart(dirname + DateTime.Now.ToString() + new Random().Next(1000).ToString())));
            string url = "https://www.googleapis.com/drive/v3/drives?requestId=" + unid;
            using (var response = await PostReqeust(url, data))
            {
                string responseText = await ReadResponseBody(response);
                DriveItem item = Newtonsoft.Json.JsonConvert.DeserializeObject<DriveItem>(responseText, jsonSerializerSettings);
                AddToDict(dirname, item.id);
            }
        }

        /// <summary>
        /// Creates every missing level below the deepest cached ancestor. Example: with "/My
        /// drive/" known, "/My drive/a/b/" creates "/My drive/a/" and then "/My drive/a/b/". A path
        /// already in the cache returns without any request.
        /// </summary>
        public override async Task CreateDirectory(string dirname)
        {
            //create dir usually create mutl dirs so use lock file

            if (Rush.GetPathPrefix(dirname) == SHARED_DRIVE_DIR)
            {
                //创建新的shared drive
                await CreateSharedDrive(dirname);
            }

            // Nothing can be created directly inside "Shared with me", since that folder has no
            // Drive ID to use as a parent.
            if (Rush.GetPathPrefix(dirname) == SHARED_WITH_ME_DIR)
            {
                //does not support create in there
                throw new Exception(Options.Lang[L.INVALID_SERVER_PATH] + $" {dirname} ");
            }

            string existPath = GetExistPath(dirname);
            if (existPath == dirname)
            {
                //dir already exist
                return;
            }

            //remove existing part
            string lastPart = dirname.Substring(existPath.Length);
            //remove the / end
            lastPart = lastPart.TrimEnd(new char[] { '/' });

            //create parent directory
            string[] pathList = lastPart.Split(new char[] { '/' });

            string pathName = existPath;
            // Each level is appended with a trailing "/" so the keys match the directory form used
            // by the cache.
            foreach (string n in pathList)
            {
                pathName = pathName + n + "/";
                await Internal_CreateDirectory(pathName);
            }
        }

        /// <summary>
        /// Renames in place: only the last part of newname is sent, so the parent folder does not
        /// change. The cache entry for the old path is replaced by the new one.
        /// </summary>
        public override async Task RenameFile(string oldname, string newname)
        {
            //check exist part is id
            if (!ContainsKey(oldname))
            {
                if (!await GetIDFromServer(oldname))
                {
                    throw new Exception(Options.Lang[L.RENAME_FILE] + $" {oldname} " + Options.Lang[L.FAILED]);
                }
            }

            // supportsAllDrives is always set, so the same request works for items in shared
            // drives.
            string url = $"https://www.googleapis.com/drive/v3/files/{GetIdFromDict(oldname)}?supportsAllDrives=true";

            RenameFile renameFileClass = new RenameFile();
            renameFileClass.name = Rush.GetPathLastPart(newname);
            string renameFileClassStr = Newtonsoft.Json.JsonConvert.SerializeObject(renameFileClass);
            var data = Encoding.UTF8.GetBytes(renameFileClassStr);

            using (var response = await PatchReqeust(url, data))
            {
                string responseText = await ReadResponseBody(response);
                FileItem item = Newtonsoft.Json.JsonConvert.DeserializeObject<FileItem>(responseText, jsonSerializerSettings);
                // For a folder, every cached descendant is dropped too, because their cached paths
                // still use the old name; they are found again by listing when needed.
                if (oldname.EndsWith("/"))
                {
                    RemoveFromDictStartWith(oldname);
                }
                else
                {
                    RemoveFromDict(oldname);
                }
                AddToDict(newname, item.id);
            }
        }

        /// <summary>
        /// Deletes a folder or a shared drive by ID and then drops it and all cached descendants
        /// from the cache.
        /// </summary>
        public override async Task DeleteDir(string dirname, bool permanent = false)
        {
            //check exist part is id
            if (!ContainsKey(dirname))
            {
                if (!await GetIDFromServer(dirname))
                {
                    throw new Exception(Options.Lang[L.DELETE_DIRECTORY] + $" {dirname} " + Options.Lang[L.FAILED]);
                }
            }

            string url;
            // A direct child of "/Shared drive/" is a shared drive itself and is deleted through
            // the drives endpoint; deeper items in a shared drive use the files endpoint with
            // supportsAllDrives; all other items use the plain files endpoint.
            if (Rush.GetPathPrefix(dirname) == SHARED_DRIVE_DIR)
            {
                url = $"https://www.googleapis.com/drive/v3/drives/{GetIdFromDict(dirname)}";
            }
            else if(dirname.StartsWith(SHARED_DRIVE_DIR))
            {
                url = $"https://www.googleapis.com/drive/v3/files/{GetIdFromDict(dirname)}?supportsAllDrives=true";
            }
            else
            {
                url = $"https://www.googleapis.com/drive/v3/files/{GetIdFromDict(dirname)}";
            }

            // A non-empty body is treated as failure and the cache is left untouched.
            if (await DeleteGoogleDriveWebResponseText(url) != string.Empty)
                throw new Exception(Options.Lang[L.DELETE_DIRECTORY] + $" {dirname} " + Options.Lang[L.FAILED]);

            RemoveFromDictStartWith(dirname);
        }

        /// <summary>
        /// Same resolve, delete and uncache flow as DeleteDir, but only the file's own entry is
        /// removed.
        /// </summary>
        public override async Task DeleteFile(string remoteName, bool permanent = false)
        {
            //check exist part is id
            if (!ContainsKey(remoteName))
            {
                if (!await GetIDFromServer(remoteName))
                {
                    throw new Exception(Options.Lang[L.DELETE_FILE] + $" {remoteName} " + Options.Lang[L.FAILED]);
                }
            }

            string url;
            if (remoteName.StartsWith(SHARED_DRIVE_DIR))
            {
                url = $"https://www.googleapis.com/drive/v3/files/{GetIdFromDict(remoteName)}?supportsAllDrives=true";
            }
            else
            {
                url = $"https://www.googleapis.com/drive/v3/files/{GetIdFromDict(remoteName)}";
            }

            if (await DeleteGoogleDriveWebResponseText(url) != string.Empty)
                throw new Exception(Options.Lang[L.DELETE_FILE] + $" {remoteName} " + Options.Lang[L.FAILED]);

            RemoveFromDict(remoteName);
        }
        #endregion

        #region Downloads

        /// <summary>
        /// Resolves the ID, requests the file content and returns its Content-Length header,
        /// disposing the response without reading the body. It returns -1 if the path does not
        /// resolve, the header is absent or the server answers 404; other errors propagate.
        /// </summary>
        protected override async Task<long> GetServerFileSize(string filename)
        {
            if (!ContainsKey(filename))
            {
                if (!await GetIDFromServer(filename))
                {
                    return -1;
                }
            }

            string url = $"https://www.googleapis.com/drive/v3/files/{GetIdFromDict(filename)}?alt=media&supportsAllDrives=true";

            try
            {
                using (var response = await GetGoogleDriveWebResponse(url, null, 0))
                {
                    var headers = response.Headers;
                    if (headers[HttpResponseHeader.ContentLength] != null)
                    {
                        return Convert.ToInt64(headers[HttpResponseHeader.ContentLength]);
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse r)
                {
                    if (r.StatusCode == HttpStatusCode.NotFound)
                    {
                        // The error response is disposed before returning so its connection is
                        // freed.
                        r.Dispose();
                        return -1;
                    }
                }
                throw ex;
            }
        }

        /// <summary>
        /// Starts a download at transferItem.Transfered and returns the body stream; the caller
        /// owns the response through that stream.
        /// </summary>
        public override async Task<Stream> OnDownloadStart(TransferItem transferItem)
        {
            if (!ContainsKey(transferItem.SourceName))
            {
                if (!await GetIDFromServer(transferItem.SourceName))
                {
                    throw new Exception(Options.Lang[L.INVALID_SERVER_PATH] + $" {transferItem.SourceName} ");
                }
            }

            string url = $"https://www.googleapis.com/drive/v3/files/{GetIdFromDict(transferItem.SourceName)}?alt=media&supportsAllDrives=true";
            var response = await GetGoogleDriveWebResponse(url, null, transferItem.Transfered);

            var headers = response.Headers;
            if (headers[HttpResponseHeader.ContentLength] != null)
            {
                // With a range request, Content-Length counts only the remaining bytes, so the
                // total is rebuilt: Transfered 1000 plus Content-Length 4000 gives Size 5000.
                transferItem.Size = transferItem.Transfered + Convert.ToInt64(headers[HttpResponseHeader.ContentLength]);
            }

            return response.GetResponseStream();
        }
        #endregion

        #region Uploads

        /// <summary>
        /// With an existing upload session it asks the server how far that session got. A 200/201
        /// means the upload has finished, so the session is dropped. A 308 reports the stored range
        /// and becomes the size to continue from. A 404 means the session is gone. Any other
        /// outcome falls back to GetUploadFileInfo_NoAppend.
        /// </summary>
        public override async Task<TransferFileInfo> GetUploadFileInfo(string filename)
        {
            //an append file is a continue upload
            if (GoogleUploadSessionManager.SessionExist(filename))
            {
                try
                {
                    using (var response = await PutGoogleDriveWebResponse(GoogleUploadSessionManager.GetUrl(filename)))
                    {
                        if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                        {
                            //file has uploaded , do not need this url anymore
                            GoogleUploadSessionManager.RemoveSession(filename);
                            return await GetUploadFileInfo_NoAppend(filename);
                        }
                    }
                }
                catch (WebException ex)
                {
                    if (ex.Response is HttpWebResponse r)
                    {
                        // 308 is not a named HttpStatusCode member, so it is cast from the number;
                        // HttpWebRequest raises it as a WebException.
                        if (r.StatusCode == (HttpStatusCode)308)
                        {
                            var headers = r.Headers;
                            string range = headers["Range"];
                            // Keeps the number after "-": "bytes=0-5242879" gives 5242879, so
                            // 5242880 bytes are already stored; no Range header gives "-1", i.e. 0
                            // bytes.
                            range = range?.Substring(range.IndexOf("-") + 1) ?? "-1";
                            return new TransferFileInfo() { Size = Convert.ToInt64(range) + 1, Name = Rush.GetPathLastPart(filename) };
                        }
                        else if (r.StatusCode == HttpStatusCode.NotFound)
                        {
                            //file not exist , same as resume but file has removed
                            GoogleUploadSessionManager.RemoveSession(filename);
                            return await GetUploadFileInfo_NoAppend(filename);
                        }
                    }
                }
            }

            //not an append upload file
            return await GetUploadFileInfo_NoAppend(filename);
        }

        /// <summary>
        /// Opens the stream for the first chunk of a new or resumed upload. A new session is
        /// started when none exists or the transfer begins at 0; otherwise the stored session
        /// address is reused from Transfered.
        /// </summary>
        public override async Task<Stream> OnUploadStart(TransferItem transferItem)
        {

            if (!GoogleUploadSessionManager.SessionExist(transferItem.TargetName) || transferItem.Transfered == 0)
            {
                //exist file -> update
                if (ContainsKey(transferItem.TargetName))
                {
                    //update file
                    try
                    {
                        string url = $"https://www.googleapis.com/upload/drive/v3/files/{GetIdFromDict(transferItem.TargetName)}?supportsAllDrives=true&uploadType=resumable";
                        string createFileStr = Newtonsoft.Json.JsonConvert.SerializeObject(new UploadFile());
                        var data = Encoding.UTF8.GetBytes(createFileStr);
                        using (var response = await PatchReqeust(url, data))
                        {
                            // The session address comes back in Location; it is stored with the
                            // time so later calls and resumes can reach the same session.
                            string location = response.Headers.Get("Location");
                            GoogleUploadSessionManager.AddUrl(transferItem.TargetName, location, DateTime.Now);
                            return await GetGoogleDriveUploadStream(location, transferItem);
                        }
                    }
                    catch (System.Net.WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
                    {
                        if (ex.Response is HttpWebResponse r)
                        {
                            if (r.StatusCode == HttpStatusCode.NotFound)
                            {
                                //file not exist , same as resume but file has removed
                                RemoveFromDict(transferItem.TargetName);
                            }
                        }
                    }
                }

                //others use create file
                string url1 = "https://www.googleapis.com/upload/drive/v3/files?supportsAllDrives=true&uploadType=resumable";
                var createFile1 = new UploadFile();
                createFile1.name = Rush.GetPathLastPart(transferItem.TargetName);
                var parents = new List<string>();
                // The parent folder must resolve to an ID, because a new file is placed by its
                // parent IDs.
                string remotePath = Rush.GetPathPrefix(transferItem.TargetName);
                if (!ContainsKey(remotePath))
                {
                    if (!await GetIDFromServer(remotePath))
                    {
                        throw new Exception(Options.Lang[L.INVALID_SERVER_PATH] + $" {transferItem.TargetName} ");
                    }
                }

                parents.Add(GetIdFromDict(remotePath));
                createFile1.parents = parents;
                string createFileStr1 = Newtonsoft.Json.JsonConvert.SerializeObject(createFile1);
                var data1 = Encoding.UTF8.GetBytes(createFileStr1);
                using (var response = await PostReqeust(url1, data1))
                {
                    string location = response.Headers.Get("Location");
                    GoogleUploadSessionManager.AddUrl(transferItem.TargetName, location, DateTime.Now);
                    return await GetGoogleDriveUploadStream(location, transferItem);
                }
            }
            else
            {
                //append
                return await GetGoogleDriveUploadStream(GoogleUploadSessionManager.GetUrl(transferItem.TargetName), transferItem);
            }
        }

        /// <summary>
        /// when big file(size > 5MB) upload start, use it to set continue size to distinguish it from standard upload
        /// </summary>
        /// <param name="transferItem"></param>
        public override long GetUploadContinueSize(TransferItem transferItem)
        {
            // Uploads larger than 5 MiB go in 5 MiB pieces; smaller ones, and a file of exactly
            // 5242880 bytes, return 0 and go in one piece. Example: a 12 MiB file returns 5242880.
            if (transferItem.Size > GoogleLargeFileLimit)
            {
                return GoogleLargeFileLimit;
            }
            return 0;
        }

        /// <summary>
        /// Called after a chunk's bytes have been written: it reads that chunk's response and opens
        /// the next chunk's stream on the same session.
        /// </summary>
        public override async Task<Stream> OnUploadContinue(TransferItem transferItem)
        {
            var request = (HttpWebRequest)transferItem.ExtraData;
            try
            {
                //just continue stream
                using (var response = await GetGoogleDriveWebResponse(request))
                {
                    await ReadResponseBody(response);
                }
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == (HttpStatusCode)308)
            {
                //just 308 ok
                //trans in 308
                //check Range
                if (ex.Response is HttpWebResponse r)
                {
                    if (r.StatusCode == (HttpStatusCode)308)
                    {
                        LogResponse(r);
                        var headers = r.Headers;
                        string range = headers["Range"];
                        range = range?.Substring(range.IndexOf("-") + 1) ?? "-1";
                        // The server's stored length must equal the client's count. After two full
                        // chunks Transfered is 10485760 and Range "bytes=0-10485759" gives
                        // 10485759+1, a match. A mismatch drops the session so the next attempt
                        // starts over.
                        if (transferItem.Transfered != Convert.ToInt64(range) + 1)
                        {
                            GoogleUploadSessionManager.RemoveSession(transferItem.TargetName);
                            throw new Exception("Transfer Error");
                        }
                    }
                }
            }
            return await GetGoogleDriveUploadStream(GoogleUploadSessionManager.GetUrl(transferItem.TargetName), transferItem);
        }

        /// <summary>
        /// Reads the response to the last chunk, which carries the created file's metadata, and
        /// caches its ID under the target path.
        /// </summary>
        public override async Task OnUploadFinish(TransferItem transferItem)
        {
            // The session is dropped before the final response is read, so a later upload to this
            // target starts a new session even if reading that response fails.
            GoogleUploadSessionManager.RemoveSession(transferItem.TargetName);

            var request = (HttpWebRequest)transferItem.ExtraData;
            string responseText;
            using (var response = await GetGoogleDriveWebResponse(request))
            {
                responseText = await ReadResponseBody(response);
            }
            var item = Newtonsoft.Json.JsonConvert.DeserializeObject<FileItem>(responseText, jsonSerializerSettings);
            AddToDict(transferItem.TargetName, item.id);
            // after upload say id
            if (item.name != Rush.GetPathLastPart(transferItem.TargetName))
            {
                throw new Exception("Transfer Error");
            }
        }
        #endregion

        #region Other functions
        public override bool AllowUpload(string dir, bool isLocal)
        {
            // Only the bare root and the exact "Shared with me" folder are refused; these checks
            // are exact string matches.
            if (dir == SHARED_WITH_ME_DIR || dir == "/")
            {
                return false;
            }
            return true;
        }

        protected override string PasswordHeaderFilter(string log)
        {
            if (log.IndexOf("Authorization") != -1)
            {
                // Everything from the first "Authorization" to the end of the log text is masked,
                // so any lines after that header in the same entry are hidden too.
                string authorization = log.Substring(log.IndexOf("Authorization"));
                return log.Replace(authorization, "Authorization: ************************");
            }
            return log;
        }

        public async override Task RefreshUserInfo()
        {
            //https://developers.google.com/drive/api/v3/reference/about/get

            var httpWebRequest = await CreateWebRequest("https://www.googleapis.com/drive/v3/about?fields=user,storageQuota");
            // The fields parameter limits the response to the user and quota sections.
            UserQuota quota;
            using (var response = await GetGoogleDriveWebResponse(httpWebRequest))
            {
                quota = Newtonsoft.Json.JsonConvert.DeserializeObject<UserQuota>(await ReadResponseBody(response), jsonSerializerSettings);
            }
            _username = quota.user.emailAddress;
            _diskSize = quota.storageQuota.limit;
            // Free space is the quota limit minus usage: a limit of 16106127360 with usage of
            // 6106127360 gives 10000000000.
            _availableSize = quota.storageQuota.limit - quota.storageQuota.usage;
        }
        #endregion
    }
}
