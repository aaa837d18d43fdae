/*
 * Implements the DropBox protocol on top of OAuthWebClient. It runs the OAuth code exchange and
 * the refresh-token exchange, then maps directory listing, folder creation, delete, rename,
 * download and upload onto Dropbox's JSON HTTP API. Every API call goes through one of the
 * GetDropBox* helpers. Each helper adds the bearer Token and, on a 401 or 403 (or while Token is
 * empty), calls OAuthLogin and retries the request once. Uploads of at most 1 MiB go in one
 * files/upload request, while larger ones use an upload session whose id and confirmed offset are
 * kept in DropBoxUploadSessionManager, keyed by target name. Each upload request is parked in
 * TransferItem.ExtraData, so OnUploadContinue and OnUploadFinish depend on an earlier
 * OnUploadStart or OnUploadContinue having left one there.
 */
using FTPRushCore.Models;
using FTPRushCore.Protocol.DropBox.Request;
using FTPRushCore.Protocol.DropBox.Response;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace FTPRushCore.Protocol.DropBox
{
    [ProtocolAttribute("DropBox", ServerProtocol.DropBox)]
    public class DropBoxService : OAuthWebClient
    {
        /// <summary>
        /// Files of at most this size (1 MiB) go up in a single files/upload request; larger ones
        /// use an upload session.
        /// </summary>
        private const Int64 DropBoxSmallFileLimit = 1048576L;
        /// <summary>
        /// Largest body sent per upload request (5 MiB). It is the chunk length for session appends
        /// and the cap applied in GetDropBoxUploadStream.
        /// </summary>
        private const Int64 DropBoxLargeFileLimit = 5242880L;

        private JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings()
        {
            StringEscapeHandling = StringEscapeHandling.EscapeNonAscii
        };

        /// <summary>
        /// Must be the same string in GetStartUri and in the code exchange of GetTokenFromUri,
        /// since both send it as redirect_uri.
        /// </summary>
        protected override string RedirectUrl
        {
            get
            {
                return "http://localhost:5489";
            }
        }

        /// <summary>
        /// Pulls the authorization code out of the redirect URI and trades it for tokens. Returns
        /// false when there is no query, when a pair before the code lacks '=', when an
        /// error_description arrives (it is logged URL-decoded), or when no code is found. On
        /// success Token and Server.RefreshToken are set.
        /// </summary>
        protected override async Task<bool> GetTokenFromUri(Uri uri)
        {
            String uriS = uri.AbsoluteUri;
            String code = String.Empty;

            int pos = uriS.IndexOf("?");
            if (pos == -1)
            {
                return false;
            }
            // Keeps the leading '?', so the first pair's key is "?code" rather than "code".
            // Example: ".../?code=abc&state=x" splits into "?code=abc" and "state=x", giving code
            // "abc".
            uriS = uriS.Substring(pos);

            String[] attrs = uriS.Split('&');
            foreach(String attr in attrs)
            {
                String[] attrPairs = attr.Split('=');
                // A malformed pair seen before the code fails the whole parse.
                if(attrPairs.Length < 2)
                {
                    return false;
                }
                if(attrPairs[0] == "?code")
                {
                    code = attrPairs[1];
                    break;
                }
                else if(attrPairs[0] == "error_description")
                {
                    Log(LogLevel.Error, WebUtility.UrlDecode(attrPairs[1]));
                    return false;
                }
            }

            if(code == String.Empty)
            {
                return false;
            }

            // Exchanges the code at the token endpoint with a form-encoded POST; the redirect URI
            // sent here must match the one used to start the flow.
            var client = await CreateWebRequest("https://api.dropboxapi.com/oauth2/token");
            client.Method = "POST";
            client.ContentType = "application/x-www-form-urlencoded";
            String strFiled = String.Format("client_id={0}&redirect_uri={1}&code={2}&grant_type=authorization_code&client_secret={3}",
                Rush.DropBoxClientID,
                WebUtility.UrlEncode(RedirectUrl),
                code,
                Rush.DropBoxSecret);
            // ContentLength is set before the request stream is opened, as HttpWebRequest
            // requires.
            client.ContentLength = strFiled.Length;

            LogRequest(client);

            Stream ssm = await GetWebRequestStream(client);
            await WriteAsync(ssm, Encoding.UTF8.GetBytes(strFiled), strFiled.Length);

            using (HttpWebResponse response = await GetWebResponse(client))
            {
                String responseString = await ReadResponseBody(response);

                // Only the access and refresh tokens are kept; Token_type, Expire_in and Scope are
                // ignored.
                TokenInfo responseObj = JsonConvert.DeserializeObject<TokenInfo>(responseString);

                // Token is the value every GetDropBox* helper sends as "Bearer " + Token. The
                // refresh token is kept on Server for RefreshToken.
                Token = responseObj.Access_token;
                Server.RefreshToken = responseObj.Refresh_token;

                return true;
            }

        }

        /// <summary>
        /// Gets a new access token from the stored refresh token. Cancellation, timeouts and the
        /// listed WebException statuses propagate; any other failure returns false.
        /// </summary>
        protected override async Task<bool> RefreshToken()
        {
            try
            {
                var client = await CreateWebRequest("https://api.dropboxapi.com/oauth2/token");
                client.Method = "POST";
                client.ContentType = "application/x-www-form-urlencoded";
                String strFiled = String.Format("client_id={0}&refresh_token={1}&grant_type=refresh_token&client_secret={2}",
                    Rush.DropBoxClientID,
                    Server.RefreshToken,
                    Rush.DropBoxSecret);
                client.ContentLength = strFiled.Length;

                LogRequest(client);

                Stream ssm = await GetWebRequestStream(client);
                await WriteAsync(ssm, Encoding.UTF8.GetBytes(strFiled), strFiled.Length);

                using (HttpWebResponse response = await GetWebResponse(client))
                {
                    String responseString = await ReadResponseBody(response);

                    TokenInfo responseObj = JsonConvert.DeserializeObject<TokenInfo>(responseString);

                    // Server.RefreshToken is not rewritten, so later refreshes reuse the same
                    // refresh token.
                    Token = responseObj.Access_token;

                    return true;
                }
            }
            catch (RushCancelException)
            {
                throw;
            }
            catch (System.TimeoutException)
            {
                throw;
            }
            catch (WebException ex)
            {
                // These statuses, including ProtocolError for an HTTP error reply, are rethrown so
                // the caller sees the network or server failure. Other WebException statuses
                // become false.
                if (ex.Status == WebExceptionStatus.NameResolutionFailure ||
                    ex.Status == WebExceptionStatus.KeepAliveFailure ||
                    ex.Status == WebExceptionStatus.ConnectFailure ||
                    ex.Status == WebExceptionStatus.ReceiveFailure ||
                    ex.Status == WebExceptionStatus.SendFailure ||
                    ex.Status == WebExceptionStatus.ProtocolError ||
                    ex.Status == WebExceptionStatus.ConnectionClosed)
                {
                    throw ex;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the browser URL that starts the authorization-code flow; the browser comes back
        /// to RedirectUrl with the code that GetTokenFromUri parses.
        /// </summary>
        public override Uri GetStartUri()
        {
            return new Uri(String.Format("https://www.dropbox.com/oauth2/authorize?client_id={0}&response_type=code&redirect_uri={1}&token_access_type=offline",
                Rush.DropBoxClientID,
                RedirectUrl));
        }

        /// <summary>
        /// POSTs to url with no body and returns the response. On a WebException carrying a 401 or
        /// 403, or while Token is empty, it disposes the error response, calls OAuthLogin and
        /// retries once with the current Token. A failed retry and any other error propagate.
        /// </summary>
        public async Task<HttpWebResponse> GetDropBoxWebResponse(String url)
        {
            try
            {
                var httpWebRequest = await CreateWebRequest(url);
                httpWebRequest.Method = "POST";
                // Token is read at send time, so a token renewed by OAuthLogin or RefreshToken is
                // used by the next call.
                httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;

                LogRequest(httpWebRequest);

                return await GetWebResponse(httpWebRequest);
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;

                if (response != null)
                {
                    // While Token is empty, any HTTP error status triggers the login, not only 401
                    // and 403.
                    if (response.StatusCode == HttpStatusCode.Unauthorized ||
                        response.StatusCode == HttpStatusCode.Forbidden ||
                        Token == String.Empty)
                    {
                        response.Dispose();
                        await OAuthLogin();

                        var retryRequest = await CreateWebRequest(url);
                        retryRequest.Method = "POST";
                        retryRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;

                        LogRequest(retryRequest);

                        return await GetWebResponse(retryRequest);
                    }
                }
                throw ex;
            }
        }

        /// <summary>
        /// Works like the bodiless overload but sends buffer as a JSON body. The same buffer is
        /// written again on the retry, so it must stay unchanged until the call completes.
        /// </summary>
        public async Task<HttpWebResponse> GetDropBoxWebResponse(String url, Byte[] buffer)
        {
            try
            {
                var httpWebRequest = await CreateWebRequest(url);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;

                LogRequest(httpWebRequest);

                Stream ssm = await GetWebRequestStream(httpWebRequest);
                await WriteAsync(ssm, buffer, buffer.Length);

                return await GetWebResponse(httpWebRequest);
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;

                if (response != null)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized ||
                        response.StatusCode == HttpStatusCode.Forbidden ||
                        Token == String.Empty)
                    {
                        response.Dispose();
                        await OAuthLogin();

                        var retryRequest = await CreateWebRequest(url);
                        retryRequest.Method = "POST";
                        retryRequest.ContentType = "application/json";
                        retryRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;

                        LogRequest(retryRequest);

                        Stream ssm = await GetWebRequestStream(retryRequest);
                        await WriteAsync(ssm, buffer, buffer.Length);

                        return await GetWebResponse(retryRequest);
                    }
                }
                
                throw ex;
            }
        }

        /// <summary>
        /// POSTs a content-endpoint request whose JSON arguments go in the Dropbox-API-Arg header.
        /// A nonzero range adds a Range header from that byte offset to the end, so a resumed
        /// download gets only the remaining bytes; 0 asks for the whole file.
        /// </summary>
        public async Task<HttpWebResponse> GetDropBoxDownloadResponse(String url, String jsonApi, Int64 range)
        {
            try
            {
                var httpWebRequest = await CreateWebRequest(url);
                httpWebRequest.Method = "POST";
                httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                httpWebRequest.Headers["Dropbox-API-Arg"] = jsonApi;
                if (range != 0)
                {
                    httpWebRequest.AddRange(range);
                }

                LogRequest(httpWebRequest);

                return await GetWebResponse(httpWebRequest);
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;

                if (response != null)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized ||
                        response.StatusCode == HttpStatusCode.Forbidden ||
                        Token == String.Empty)
                    {
                        response.Dispose();
                        await OAuthLogin();

                        var retryRequest = await CreateWebRequest(url);
                        retryRequest.Method = "POST";
                        retryRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                        retryRequest.Headers["Dropbox-API-Arg"] = jsonApi;
                        if (range != 0)
                        {
                            retryRequest.AddRange(range);
                        }

                        LogRequest(retryRequest);

                        return await GetWebResponse(retryRequest);
                    }
                }

                throw ex;
            }
        }

        /// <summary>
        /// Opens a streaming upload request and returns its request stream for the caller to write
        /// into. The request is stored in transferItem.ExtraData so GetTransferResponse can read
        /// its response later. The declared length is the remaining bytes capped at
        /// DropBoxLargeFileLimit, and exactly that many bytes must be written.
        /// </summary>
        public async Task<Stream> GetDropBoxUploadStream(String url, String jsonApi, TransferItem transferItem)
        {
            try
            {
                // Example: Size 12 MiB and Transfered 10 MiB give 2 MiB; Transfered 0 gives the 5
                // MiB cap.
                Int64 size = DropBoxLargeFileLimit;
                if (transferItem.Size - transferItem.Transfered <= DropBoxLargeFileLimit)
                {
                    size = transferItem.Size - transferItem.Transfered;
                }

                var httpWebRequest = await CreateWebRequest(url);
                httpWebRequest.Method = "POST";
                httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                httpWebRequest.Headers["Dropbox-API-Arg"] = jsonApi;
                httpWebRequest.ContentType = "application/octet-stream";
                httpWebRequest.ContentLength = size;
                // With buffering off the body streams straight to the server instead of being held
                // in memory, which is why ContentLength is set up front.
                httpWebRequest.AllowReadStreamBuffering = false;
                httpWebRequest.AllowWriteStreamBuffering = false;

                // Overwrites the request left from the previous chunk, so that request's response
                // must already have been read.
                transferItem.ExtraData = httpWebRequest;

                LogRequest(httpWebRequest);

                return await GetWebRequestStream(httpWebRequest);
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;

                if (response != null)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized ||
                        response.StatusCode == HttpStatusCode.Forbidden ||
                        Token == String.Empty)
                    {
                        response.Dispose();
                        await OAuthLogin();

                        var retryRequest = await CreateWebRequest(url);
                        retryRequest.Method = "POST";
                        retryRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                        retryRequest.Headers["Dropbox-API-Arg"] = jsonApi;
                        retryRequest.ContentType = "application/octet-stream";
                        retryRequest.ContentLength = Math.Min(DropBoxLargeFileLimit, transferItem.Size - transferItem.Transfered);

                        transferItem.ExtraData = retryRequest;

                        LogRequest(retryRequest);

                        return await GetWebRequestStream(retryRequest);
                    }
                }

                throw ex;
            }
        }

        /// <summary>
        /// Lists dir page by page and turns each entry into a RushFileInfo. A 409 Conflict is
        /// logged and turned into RushDirectoryNotFoundException.
        /// </summary>
        public override async Task<List<RushFileInfo>> ListDir(String dir)
        {
            try
            {
                var result = new List<RushFileInfo>();

                String url = "https://api.dropboxapi.com/2/files/list_folder";
                var requestObj = new ListFolder();
                // For the root "/", path is left at the request object's default instead of being
                // sent as "/".
                if (dir != "/")
                {
                    requestObj.path = dir;
                }

                var jsonApi = JsonConvert.SerializeObject(requestObj, jsonSerializerSettings);
                var buffer = Encoding.UTF8.GetBytes(jsonApi);

                ListResultResponse ret;
                do
                {
                    // Each page is a fresh request with its own bearer-token retry.
                    using (HttpWebResponse response = await GetDropBoxWebResponse(url, buffer))
                    {
                        var responseString = await ReadResponseBody(response);

                        ret = JsonConvert.DeserializeObject<ListResultResponse>(responseString, jsonSerializerSettings);
                        foreach (var item in ret.entries)
                        {
                            RushFileInfo rushFileInfo = new RushFileInfo();
                            rushFileInfo.Name = item.name;
                            rushFileInfo.Size = item.size;
                            // server_modified fills all three timestamps.
                            rushFileInfo.LastWriteTime = item.server_modified;
                            rushFileInfo.LastAccessTime = item.server_modified;
                            rushFileInfo.CreationTime = item.server_modified;
                            // Entries whose .tag is "folder" become directories; any other tag is
                            // listed as a file with its reported size.
                            if (item.tag == "folder")
                            {
                                rushFileInfo.Dir = true;
                            }
                            result.Add(rushFileInfo);
                        }
                    }
                    // a folder with more entries than one page: the rest come from list_folder/continue with the cursor
                    url = "https://api.dropboxapi.com/2/files/list_folder/continue";
                    // The continue call sends only the cursor from the page just read, serialised
                    // as {"cursor": ...}.
                    buffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { ret.cursor }, jsonSerializerSettings));
                }
                while (ret.has_more);

                return result;
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if(response != null &&
                    response.StatusCode == HttpStatusCode.Conflict)
                {
                    LogResponse(response);
                    throw new RushDirectoryNotFoundException();
                }
                throw ex;
            }
        }

        /// <summary>
        /// Creates the folder after trimming trailing slashes; the response body is read and not
        /// inspected.
        /// </summary>
        public override async Task CreateDirectory(String dirname)
        {
            // Example: "/docs/new/" becomes "/docs/new".
            dirname = dirname.TrimEnd('/');
            String url = "https://api.dropboxapi.com/2/files/create_folder_v2";
            String jsonApi = JsonConvert.SerializeObject(new CreateFolder(dirname), jsonSerializerSettings);
            byte[] buffer = Encoding.UTF8.GetBytes(jsonApi);

            using (HttpWebResponse response = await GetDropBoxWebResponse(url, buffer))
            {
                jsonApi = await ReadResponseBody(response);
            }
        }

        /// <summary>
        /// Sends delete_v2 for the trimmed path exactly as DeleteFile does; the permanent flag
        /// plays no part in the request.
        /// </summary>
        public override async Task DeleteDir(String remoteName, bool permanent = false)
        {
            String url = "https://api.dropboxapi.com/2/files/delete_v2";
            remoteName = remoteName.TrimEnd('/');
            String jsonApi = JsonConvert.SerializeObject(new DeleteFile(remoteName), jsonSerializerSettings);
            byte[] buffer = Encoding.UTF8.GetBytes(jsonApi);

            using (HttpWebResponse response = await GetDropBoxWebResponse(url, buffer))
            {
                jsonApi = await ReadResponseBody(response);
            }
        }

        /// <summary>
        /// Sends delete_v2 for the path with trailing slashes trimmed; the response body is read
        /// and not inspected.
        /// </summary>
        public override async Task DeleteFile(String remoteName, bool permanent = false)
        {
            String url = "https://api.dropboxapi.com/2/files/delete_v2";
            remoteName = remoteName.TrimEnd('/');
            String jsonApi = JsonConvert.SerializeObject(new DeleteFile(remoteName), jsonSerializerSettings);
            byte[] buffer = Encoding.UTF8.GetBytes(jsonApi);

            using (HttpWebResponse response = await GetDropBoxWebResponse(url, buffer))
            {
                jsonApi = await ReadResponseBody(response);
            }
        }

        /// <summary>
        /// Learns the size by starting a download and reading its Content-Length header without
        /// reading the body. Returns -1 when the header is missing or the server answers 409
        /// Conflict.
        /// </summary>
        protected override async Task<Int64> GetServerFileSize(string filename)
        {
            String url = "https://content.dropboxapi.com/2/files/download";
            String jsonApi = JsonConvert.SerializeObject(new DownloadFile() { path = filename }, jsonSerializerSettings);

            try
            {
                // Range 0 asks for the whole file; the using block disposes the response unread.
                using (HttpWebResponse response = await GetDropBoxDownloadResponse(url, jsonApi, 0))
                {
                    WebHeaderCollection headers = response.Headers;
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
                var response = ex.Response as HttpWebResponse;
                if (response != null &&
                    response.StatusCode == HttpStatusCode.Conflict)
                {
                    LogResponse(response);
                    response.Dispose();
                    return -1;
                }
                throw ex;
            }
        }

        /// <summary>
        /// While an upload session for filename is tracked, it reports the confirmed byte count as
        /// the file's size instead of asking the server. Otherwise it defers to
        /// GetUploadFileInfo_NoAppend.
        /// </summary>
        public override async Task<TransferFileInfo> GetUploadFileInfo(string filename)
        {
            if (DropBoxUploadSessionManager.SessionExist(filename))
            {
                var fi = new TransferFileInfo();
                fi.Size = DropBoxUploadSessionManager.GetTransfered(filename);
                fi.Name = Rush.GetPathLastPart(filename);
                return fi;
            }
            else
            {
                return await this.GetUploadFileInfo_NoAppend(filename);
            }
        }

        /// <summary>
        /// Starts the download at transferItem.Transfered and returns the response stream; the
        /// response is not disposed here.
        /// </summary>
        public override async Task<Stream> OnDownloadStart(TransferItem transferItem)
        {
            String url = "https://content.dropboxapi.com/2/files/download";
            String jsonApi = JsonConvert.SerializeObject(new DownloadFile() { path = transferItem.SourceName }, jsonSerializerSettings);

            var response = await GetDropBoxDownloadResponse(url, jsonApi, transferItem.Transfered);

            WebHeaderCollection headers = response.Headers;
            if (headers[HttpResponseHeader.ContentLength] != null)
            {
                // The reply holds only the requested range, so the full size is the offset plus
                // its length. Example: Transfered 1000 and Content-Length 4000 give Size 5000.
                transferItem.Size = transferItem.Transfered + Convert.ToInt64(headers[HttpResponseHeader.ContentLength]);
            }

            return response.GetResponseStream();
        }

        /// <summary>
        /// Chooses the first upload request. A Size of at most DropBoxSmallFileLimit uses
        /// files/upload. Otherwise a new session is started when none is tracked or Transfered is
        /// 0. When resuming, it sends finish if at most DropBoxLargeFileLimit bytes remain and
        /// append_v2 if more remain, both at the current offset.
        /// </summary>
        public override async Task<Stream> OnUploadStart(TransferItem transferItem)
        {
            if(transferItem.Size <= DropBoxSmallFileLimit)
            {
                String url = "https://content.dropboxapi.com/2/files/upload";
                String jsonApi = JsonConvert.SerializeObject(new UploadFile(transferItem.TargetName), jsonSerializerSettings);
                return await GetDropBoxUploadStream(url, jsonApi, transferItem);
            }
            else
            {
                // A Transfered of 0 restarts with a new session even if one is tracked.
                if(!DropBoxUploadSessionManager.SessionExist(transferItem.TargetName) || transferItem.Transfered == 0)
                {
                    // Drops any stale entry so that GetTransferResponse stores the new session id
                    // from the start response.
                    DropBoxUploadSessionManager.RemoveSession(transferItem.TargetName);
                    String url = "https://content.dropboxapi.com/2/files/upload_session/start";
                    String jsonApi = JsonConvert.SerializeObject(new UploadSessionStart(), jsonSerializerSettings);

                    return await GetDropBoxUploadStream(url, jsonApi, transferItem);
                }
                else
                {
                    if(transferItem.Size - transferItem.Transfered <= DropBoxLargeFileLimit)
                    {
                        // Example: Size 12 MiB resumed at Transfered 10 MiB leaves 2 MiB, so
                        // finish commits the file with those last bytes.
                        String jsonApi = JsonConvert.SerializeObject(new UploadSessionFinish(transferItem.TargetName, DropBoxUploadSessionManager.GetID(transferItem.TargetName), transferItem.Transfered), jsonSerializerSettings);
                        String url = "https://content.dropboxapi.com/2/files/upload_session/finish";
                        return await GetDropBoxUploadStream(url, jsonApi, transferItem);
                    }
                    else
                    {
                        String jsonApi = JsonConvert.SerializeObject(new UploadSessionAppend(DropBoxUploadSessionManager.GetID(transferItem.TargetName), transferItem.Transfered), jsonSerializerSettings);
                        String url = "https://content.dropboxapi.com/2/files/upload_session/append_v2";
                        return await GetDropBoxUploadStream(url, jsonApi, transferItem);
                    }
                }
            }
        }

        /// <summary>
        /// Completes the request parked in ExtraData and returns its body. When no session is
        /// tracked yet, the body is read as the session start reply and its session id is stored.
        /// The confirmed offset is then set to Transfered. For a files/upload reply, the entry made
        /// here is removed again by OnUploadFinish once the sizes match.
        /// </summary>
        private async Task<String> GetTransferResponse(TransferItem transferItem)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)transferItem.ExtraData;
                String responseString = await ReadResponseBody(await GetWebResponse(request));

                if (!DropBoxUploadSessionManager.SessionExist(transferItem.TargetName))
                {
                    SessionInfo sessionInfo = JsonConvert.DeserializeObject<SessionInfo>(responseString, jsonSerializerSettings);
                    DropBoxUploadSessionManager.AddID(transferItem.TargetName, sessionInfo.session_id);
                }
                // This is the offset GetUploadFileInfo later reports for the file.
                DropBoxUploadSessionManager.SetTransfered(transferItem.TargetName, transferItem.Transfered);

                return responseString;
            }
            catch (WebException ex)
            {
                // On an HTTP error, the Dropbox error body is used to repair state before the
                // exception is rethrown. incorrect_offset moves Transfered to the server's
                // correct_offset. not_found or a closed session resets Transfered to 0 and forgets
                // the session, so the next OnUploadStart opens a new one.
                var response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    var responseString = await ReadResponseBody(response);
                    if (!String.IsNullOrEmpty(responseString))
                    {
                        // A body that does not parse, or lacks the expected fields, is ignored and
                        // the original exception is still thrown.
                        try
                        {
                            var errObj = JsonConvert.DeserializeObject<ErrorResponse>(responseString, jsonSerializerSettings);
                            if (errObj != null)
                            {
                                if (errObj.error_summary.StartsWith("incorrect_offset"))
                                {
                                    transferItem.Transfered = errObj.error.correct_offset;
                                    DropBoxUploadSessionManager.SetTransfered(transferItem.TargetName, transferItem.Transfered);
                                }
                                else if (errObj.error_summary.StartsWith("not_found") ||
                                    errObj.error_summary.StartsWith("closed "))
                                {
                                    transferItem.Transfered = 0;
                                    DropBoxUploadSessionManager.RemoveSession(transferItem.TargetName);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                throw ex;
            }
        }

        /// <summary>
        /// Reads the reply to the chunk just written, then opens the next chunk at the updated
        /// offset: finish when at most DropBoxLargeFileLimit bytes remain, append_v2 otherwise.
        /// </summary>
        public override async Task<Stream> OnUploadContinue(TransferItem transferItem)
        {
            await GetTransferResponse(transferItem);

            // Example: Size 12 MiB after two 5 MiB chunks leaves 2 MiB, so the third request is
            // finish.
            if (transferItem.Size - transferItem.Transfered <= DropBoxLargeFileLimit)
            {
                String url = "https://content.dropboxapi.com/2/files/upload_session/finish";
                String jsonApi = JsonConvert.SerializeObject(new UploadSessionFinish(transferItem.TargetName, DropBoxUploadSessionManager.GetID(transferItem.TargetName), transferItem.Transfered), jsonSerializerSettings);
                return await GetDropBoxUploadStream(url, jsonApi, transferItem);
            }
            else
            {
                String jsonApi = JsonConvert.SerializeObject(new UploadSessionAppend(DropBoxUploadSessionManager.GetID(transferItem.TargetName), transferItem.Transfered), jsonSerializerSettings);
                String url = "https://content.dropboxapi.com/2/files/upload_session/append_v2";
                return await GetDropBoxUploadStream(url, jsonApi, transferItem);
            }
        }

        /// <summary>
        /// Reads the last reply and checks the committed size. In a fresh upload, a file above
        /// DropBoxSmallFileLimit but within DropBoxLargeFileLimit goes through upload_session/start
        /// alone, so a finish request is opened and closed here and its reply becomes the metadata
        /// that is checked. The session is removed only when the reported size equals Size;
        /// otherwise it is kept and an exception is thrown.
        /// </summary>
        public override async Task OnUploadFinish(TransferItem transferItem)
        {
            String responseString = await GetTransferResponse(transferItem);

            if (transferItem.Size > DropBoxSmallFileLimit &&
                transferItem.Size <= DropBoxLargeFileLimit)
            {
                String url = "https://content.dropboxapi.com/2/files/upload_session/finish";
                String jsonApi = JsonConvert.SerializeObject(new UploadSessionFinish(transferItem.TargetName, DropBoxUploadSessionManager.GetID(transferItem.TargetName), transferItem.Transfered), jsonSerializerSettings);
                // When Transfered equals Size the declared length is zero, so closing the stream
                // without writing completes the request.
                Stream stream = await GetDropBoxUploadStream(url, jsonApi, transferItem);

                stream.Close();

                responseString = await GetTransferResponse(transferItem);
            }

            FileMetadata response = JsonConvert.DeserializeObject<FileMetadata>(responseString, jsonSerializerSettings);
            if (response.size == transferItem.Size)
            {
                DropBoxUploadSessionManager.RemoveSession(transferItem.TargetName);
            }
            else
            {
                throw new Exception("Transfer Error");
            }
        }

        /// <summary>
        /// Chunk length for session uploads, or 0 for files that fit in one request. Example: 12
        /// MiB gives 5 MiB; 3 MiB gives 0.
        /// </summary>
        public override Int64 GetUploadContinueSize(TransferItem transferItem)
        {
            return transferItem.Size > DropBoxLargeFileLimit ? DropBoxLargeFileLimit : 0;
        }

        /// <summary>
        /// Moves oldname to newname with move_v2 after trimming trailing slashes from both.
        /// </summary>
        public override async Task RenameFile(string oldname, string newname)
        {
            oldname = oldname.TrimEnd('/');
            newname = newname.TrimEnd('/');

            String url = "https://api.dropboxapi.com/2/files/move_v2";
            String jsonApi = JsonConvert.SerializeObject(new RenameFile(oldname, newname), jsonSerializerSettings);
            byte[] buffer = Encoding.UTF8.GetBytes(jsonApi);

            using (HttpWebResponse response = await GetDropBoxWebResponse(url, buffer))
            {
                jsonApi = await ReadResponseBody(response);
            }
        }

        /// <summary>
        /// Masks the bearer token in logged request text by replacing everything from the first
        /// "Authorization" to the end of the string. Example: "Host: x\r\nAuthorization: Bearer
        /// abc\r\nAccept: y" becomes "Host: x\r\nAuthorization: ************************", so
        /// headers after it also drop out of the log.
        /// </summary>
        protected override String PasswordHeaderFilter(String log)
        {
            if (log.IndexOf("Authorization") != -1)
            {
                String strPass = log.Substring(log.IndexOf("Authorization"));
                return log.Replace(strPass, "Authorization: " + "************************");
            }
            else
            {
                return log;
            }
        }

        /// <summary>
        /// Fills the user name from the account email, then fills disk size and free space from
        /// space usage, disposing each response in its finally block.
        /// </summary>
        public override async Task RefreshUserInfo()
        {
            String url = "https://api.dropboxapi.com/2/users/get_current_account";

            var response = await GetDropBoxWebResponse(url);
            try
            {
                String result = await ReadResponseBody(response);

                AccountResponse accountResponse = JsonConvert.DeserializeObject<AccountResponse>(result, jsonSerializerSettings);

                _username = accountResponse.email;
            }
            finally
            {
                if (response != null)
                {
                    response.Dispose();
                }
            }

            url = "https://api.dropboxapi.com/2/users/get_space_usage";

            response = await GetDropBoxWebResponse(url);
            try
            {
                String result = await ReadResponseBody(response);

                UsageResponse usageResponse = JsonConvert.DeserializeObject<UsageResponse>(result, jsonSerializerSettings);

                _diskSize = usageResponse.allocation.allocated;
                // Example: allocated 2000 and used 500 give 1500 available.
                _availableSize = usageResponse.allocation.allocated - usageResponse.used;
            }
            finally
            {
                if (response != null)
                {
                    response.Dispose();
                }
            }
        }
    }
}
