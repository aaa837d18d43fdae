/*
 * Provides the shared OAuth sign-in flow for web clients. Login runs the base login, then
 * OAuthLogin, then RefreshUserInfo. OAuthLogin tries a refresh token when tokens are saved or the
 * client serves transfers, and otherwise falls back to WebBrowserLogin. WebBrowserLogin takes a
 * per-protocol semaphore shared by all instances, opens the subclass's start URI in the browser
 * and listens on its redirect URL, answering each callback with an embedded HTML page until
 * GetTokenFromUri accepts one. Subclasses supply the redirect URL, start URI, token extraction
 * and, optionally, RefreshToken; the client counts as connected once Token is non-empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using FTPRushCore.Models;
using System.Reflection;
using System.Threading;


namespace FTPRushCore.Protocol
{
    public abstract class OAuthWebClient : AbstractWebClient
    {
        /// <summary>
        /// IsConnected only checks that this is not empty, so a subclass has to set it when
        /// GetTokenFromUri or RefreshToken succeeds.
        /// </summary>
        public string Token { get; set; } = string.Empty;

        /// <summary>
        /// When non-empty, GetUsername returns this instead of the base username.
        /// </summary>
        protected string _username = string.Empty;

        /// <summary>
        /// Each instance loads the callback page once at construction, and the page is sent
        /// unchanged as the reply to every redirect request.
        /// </summary>
        private string html = LoadHtml();
        private static readonly object _lockLogging = new object();

        protected System.Action _errorCallback;

        protected System.Action _successCallback;

        /// <summary>
        /// Static, so every instance with the same Server.Protocol shares one semaphore; reads and
        /// inserts are guarded by _lockLogging.
        /// </summary>
        private static Dictionary<ServerProtocol, SemaphoreSlim> _dictLogging = new Dictionary<ServerProtocol, SemaphoreSlim>();

        protected OAuthWebClient()
        {

        }

        protected abstract string RedirectUrl { get; }

        protected abstract Task<bool> GetTokenFromUri(Uri uri);

        public abstract Uri GetStartUri();

        /// <summary>
        /// Later checks override earlier ones, so the device OS wins over the program type: a
        /// WingDrive build on Android loads OAuthAndroid.html.
        /// </summary>
        private static String LoadHtml()
        {
            string html = string.Empty;
            var assembly = Assembly.GetExecutingAssembly();
            string objPath = "FTPRushCore.Resource.OAuth.html";

            if (Rush.ProgramType == ProgramType.WingDrive)
            {
                objPath = "FTPRushCore.Resource.OAuth-WingDrive.html";
            }

            if (Rush.DeviceOS == DeviceOS.Android)
            {
                objPath = "FTPRushCore.Resource.OAuthAndroid.html";
            }
            if (Rush.DeviceOS == DeviceOS.iOS)
            {
                objPath = "FTPRushCore.Resource.OAuthiOS.html";
            }

            using (Stream stream = assembly.GetManifestResourceStream(objPath))
            using (StreamReader sr = new StreamReader(stream))
            {
                html = sr.ReadToEnd();
            }

            return html;
        }

        public System.Threading.SemaphoreSlim Logging
        {
            get
            {
                // The lock makes check-and-add atomic, so two clients racing on the same protocol
                // still get one semaphore. Its count of 1 lets only one browser login per protocol
                // run at a time.
                lock (_lockLogging)
                {
                    if (_dictLogging.ContainsKey(Server.Protocol))
                    {
                        return _dictLogging[Server.Protocol];
                    }
                    System.Threading.SemaphoreSlim logging = new System.Threading.SemaphoreSlim(1, 1);
                    _dictLogging.Add(Server.Protocol, logging);
                    return logging;
                }
            }
        }

        public virtual void AddCallBack(Action successCallback, Action errorCallback)
        {
            _successCallback = successCallback;
            _errorCallback = errorCallback;
        }

        /// <summary>
        /// This is a plain prefix test, so any URL that begins with RedirectUrl matches, including
        /// one with a path or query string after it.
        /// </summary>
        public bool CheckRedirectUrl(String redirectUrl)
        {
            return redirectUrl.StartsWith(RedirectUrl);
        }

        protected async Task WebBrowserLogin()
        {
            try
            {

                // The per-protocol semaphore is awaited before the browser opens, so two logins
                // for one protocol do not both listen on the same redirect prefix at once.
                await WaitTask(async () => await Logging.WaitAsync(), -1, () => Logging.Release());

                Rush.FileHelper.OpenUrl(GetStartUri().AbsoluteUri);

                using (HttpListener listener = new HttpListener())
                {
                    if (Rush.DeviceOS == DeviceOS.Android || Rush.DeviceOS == DeviceOS.iOS)
                    {
                        listener.Prefixes.Add(RedirectUrl.Replace("localhost", "*") + "/");
                    }
                    else
                    {
                        listener.Prefixes.Add(RedirectUrl + "/");
                    }
                    listener.Start();

                    while (true)
                    {
                        // Each pass serves one request. The page is written and the response
                        // closed before the URL is parsed, so the browser has its page even if the
                        // token step throws or takes long.
                        var context = await WaitTask<HttpListenerContext>(listener.GetContextAsync, 600000);
                        HttpListenerRequest request = context.Request;
                        HttpListenerResponse response = context.Response;
                        byte[] buffer = Encoding.UTF8.GetBytes(this.html);
                        response.ContentLength64 = buffer.Length;

                        Stream output = response.OutputStream;
                        await WaitTask(async () => await output.WriteAsync(buffer, 0, buffer.Length), 0, null);
                        output.Close();

                        response.Close();

                        // A request whose URL yields no token keeps the loop running for the next
                        // request.
                        bool ret = await GetTokenFromUri(request.Url);
                        if (ret)
                        {
                            break;
                        }
                    }

                    listener.Stop();
                }

            }
            finally
            {
                // Runs on success, cancellation or exception, closing the browser view and
                // releasing the semaphore taken at the start.
                Rush.FileHelper.CloseUrl();
                Logging.Release();
            }
        }

        protected async Task OAuthLogin()
        {
            // A refresh is attempted only when the token is kept or the client serves transfers,
            // and a refresh token exists. Any other case, or a refresh that returns false, goes to
            // the browser login.
            if (Server.SaveToken || this.UsedForTransfer)
            {
                if (!string.IsNullOrEmpty(Server.RefreshToken))
                {
                    if (await RefreshToken())
                    {
                        return;
                    }
                }
            }

            // if refresh failed
            await WebBrowserLogin();
        }

        public override async Task Login(Server item)
        {
            // The order matters: user info is fetched only after OAuthLogin has produced a token.
            await base.Login(item);
            await OAuthLogin();
            await RefreshUserInfo();
        }

        protected virtual async Task<bool> RefreshToken()
        {
            // The default reports failure, so without an override every login uses the browser.
            return false;
        }

        public override bool IsConnected()
        {
            return Token != string.Empty;
        }

        public override string GetUsername()
        {
            if (!string.IsNullOrEmpty(_username))
            {
                return _username;
            }
            else
            {
                return base.GetUsername();
            }
        }
    }
}
