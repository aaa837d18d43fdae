/*
 * Adds HTTP plumbing for web-based protocols on top of AbstractClient. It creates HttpWebRequest
 * objects, optionally rewriting known cloud hosts to a configured address, and attaches an HTTP or
 * SOCKS5 proxy unless the host is local. Requests and responses are logged through overridable
 * filters. Getting a response or a request stream goes through WaitTask, and on timeout or cancel
 * the request is aborted. Upload completion reads the response of the request stored in the
 * transfer item's ExtraData before the percentage is updated.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
namespace FTPRushCore.Protocol{
    public abstract class AbstractWebClient : AbstractClient
    {
        /// <summary>
        /// The response stream is disposed, but the response itself is not. A response without a
        /// stream yields an empty string.
        /// </summary>
        public static async Task<string> ReadResponseBody(HttpWebResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException("response", "Value cannot be null");
            }

            String result = string.Empty;
            using (Stream stream = response.GetResponseStream())
            {
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream))
                    {
                        result = await reader.ReadToEndAsync();
                    }
                }
            }
            return result;
        }

        private static readonly string[] CloudHosts = { "api.dropboxapi.com", "content.dropboxapi.com", "www.dropbox.com", "oauth2.googleapis.com", "www.googleapis.com", "accounts.google.com" };

        /// <summary>
        /// With Options.Setting.CloudServerAddress set, a url on a fixed cloud host goes to that address instead, as {address}/{host}/{path}.
        /// </summary>
        public static string CloudUrl(string url)
        {
            Uri uri = new Uri(url);
            if (String.IsNullOrEmpty(Options.Setting.CloudServerAddress) || Array.IndexOf(CloudHosts, uri.Host) == -1)
            {
                return url;
            }
            return Options.Setting.CloudServerAddress.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery;
        }

        public async Task<HttpWebRequest> CreateWebRequest(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(CloudUrl(url));
            // Cleared first so the system default proxy is never used; only the server's
            // configured proxy can apply.
            request.Proxy = null;
            if (await ByPassLocalAddress())
            {
                return request;
            }
            
            Proxy proxy = Server.GetProxy();
            if (proxy == null)
            {
                return request;
            } 
            
            Log(LogLevel.Status, "{0} : {1}", Options.Lang[L.CONNECT_VIA_PROXY], proxy.Name);
            
            if (proxy.Type == ProxyType.HTTP)
            {
                // An HTTP proxy always gets credentials, even empty ones, while SOCKS5 below gets
                // them only when both username and password are set.
                WebProxy tempProxy = new WebProxy(string.Format("{0}:{1}", proxy.Host, proxy.Port), false);
                tempProxy.Credentials = new NetworkCredential(proxy.Username, proxy.Password);
                request.Proxy = tempProxy;
            }
            else
            {
                WebProxy tempProxy = new WebProxy(new Uri(string.Format("socks5://{0}:{1}", proxy.Host, proxy.Port)));
                if (!String.IsNullOrEmpty(proxy.Username) && !String.IsNullOrEmpty(proxy.Password))
                {
                    tempProxy.Credentials = new NetworkCredential(proxy.Username, proxy.Password);
                }
                request.Proxy = tempProxy;
            }

            return request;
        }


        /// <summary>
        /// Hooks for subclasses to hide secrets in logged URLs and headers; by default text is
        /// logged unchanged.
        /// </summary>
        protected virtual string PasswordUrlFilter(string log)
        {
            return log;
        }
        protected virtual string PasswordHeaderFilter(string log)
        {
            return log;
        }
        protected void LogRequest(HttpWebRequest request)
        {
            Log(LogLevel.Command, request.Method + " " + PasswordUrlFilter(request.RequestUri.ToString()));
            
            foreach (var key in request.Headers)
            {
                string name = key.ToString();
                Log(LogLevel.Command, PasswordHeaderFilter(name + ": " + request.Headers[name]));
            }
        }
        protected void LogResponse(HttpWebResponse response)
        {
            Log(LogLevel.Response, "HTTP {0} {1}", response.ProtocolVersion, response.StatusDescription);
            
            foreach (var key in response.Headers)
            {
                string name = key.ToString();
                Log(LogLevel.Response, PasswordHeaderFilter(name + ": " + response.Headers[name]));
            }
        }
        public async Task<HttpWebResponse> GetWebResponse(HttpWebRequest request)
        {
            TaskFactory taskFactory = new TaskFactory();
            // FromAsync begins the request here, before WaitTask runs. Only the wait for the
            // result is bounded by DataConnectionTimeOut.
            Task<WebResponse> taskWebResponse = taskFactory.FromAsync<WebResponse>(request.BeginGetResponse, request.EndGetResponse, request);

            try
            {
                HttpWebResponse response = (HttpWebResponse)await WaitTask(() => { return taskWebResponse; },
                    Options.Setting.DataConnectionTimeOut * 1000);
                // Only successful responses are logged. An HTTP error status surfaces as a
                // WebException from the awaited task, and no abort is done for it.
                LogResponse(response);
                return response;
            }
            catch (RushCancelException)
            {
                /*
                 * Close response stream to silent WebException Thrown.
                 */
                request.Abort();
                throw;
            }
            catch (TimeoutException)
            {
                // Aborting stops the pending request, since WaitTask leaves the underlying task
                // running.
                request.Abort();
                throw;
            }

        }
        public async Task<string> GetWebResponseText(HttpWebRequest request)
        {
            using (HttpWebResponse response = await GetWebResponse(request))
            {
                using (Stream stream = response.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        return await reader.ReadToEndAsync();
                    }
                }
            }

            
        }
        public async Task<Stream> GetWebRequestStream(HttpWebRequest request)
        {
            TaskFactory taskFactory = new TaskFactory();
            // As with GetWebResponse, the stream request begins immediately, and on timeout or
            // cancel the request is aborted.
            Task<Stream> taskStream = taskFactory.FromAsync<Stream>(request.BeginGetRequestStream, request.EndGetRequestStream, request);
            try
            {
                Stream stream = await WaitTask(() => { return taskStream; }, Options.Setting.DataConnectionTimeOut * 1000);
                return stream;
            }
            catch (RushCancelException)
            {
                request.Abort();
                throw;
            }
            catch (TimeoutException)
            {
                request.Abort();
                throw;
            }
        }

        /// <summary>
        /// Closing runs on the thread pool. A WebException with RequestCanceled, which follows an
        /// earlier Abort, is ignored; other statuses and other exception types propagate.
        /// </summary>
        public override async Task OnCloseStream(Stream stream, bool bUpload)
        {
            await Task.Run(() => {
                try
                {
                    stream.Close();
                }
                catch (WebException e)
                {
                    if (e.Status != WebExceptionStatus.RequestCanceled)
                    {
                        throw e;
                    }
                }
                return;
            });
        }

        public override async Task OnUploadFinish(TransferItem transferItem)
        {
            // ExtraData must hold the HttpWebRequest whose stream carried the upload. Any other
            // type fails this cast.
            HttpWebRequest request = (HttpWebRequest)transferItem.ExtraData;
            HttpWebResponse response = await GetWebResponse(request);
            // Reading the body completes the upload exchange before the base method sets Percent.
            string text = await ReadResponseBody(response);
            await base.OnUploadFinish(transferItem);
        }
        /// <summary>
        /// Marks a known remote file as not appendable, so resume by appending is off. A null
        /// result for an unreachable file is passed through.
        /// </summary>
        protected async Task<TransferFileInfo> GetUploadFileInfo_NoAppend(string filename)
        {
            TransferFileInfo fileInfo = await base.GetUploadFileInfo(filename);
            if (fileInfo != null)
            {
                fileInfo.NoAppend = true;
            }
            return fileInfo;
        }
   }
}
