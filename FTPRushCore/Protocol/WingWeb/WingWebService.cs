/*
 * Implements a Wing FTP server web-interface client over HTTP. Login can start a local proxy
 * process and read its port for FastUDP mode; WingWebLogin then builds serverAddress, sends the
 * credentials and keeps the returned session cookies. Every later request goes through
 * CreateWingWebRequest and carries those cookies in a fresh container. Command pages answer in
 * plain text, where "Operation successful!" means success and any other text becomes the exception
 * message, and GetWingWebResponseText logs in again and retries when the session has expired.
 * Uploads are multipart POSTs whose opening part comes from OnUploadStart and whose closing
 * boundary comes from OnCloseStream.
 */
using FTPRushCore.Models;
using FTPRushCore.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace FTPRushCore.Protocol.WingWeb
{
    [ProtocolAttribute("Wing FTP Server Web Client", ServerProtocol.WingWeb)]
    public class WingWebService : AbstractWebClient
    {
        /// <summary>
        /// Set only by a successful WingWebLogin and cleared by Close; IsConnected returns it.
        /// </summary>
        private bool bLoggedIn = false;
        /// <summary>
        /// Scheme, host and port, set by WingWebLogin; every page URL is built on this value.
        /// </summary>
        private string serverAddress;
        /// <summary>
        /// Session cookies from the login response, copied into a new CookieContainer on each
        /// request.
        /// </summary>
        private CookieCollection cookies = new CookieCollection();

        private Encoding encoding = Encoding.UTF8;
        /// <summary>
        /// The multipart delimiter is shared by the upload header, the length calculation in
        /// OnUploadStart and the trailer in OnCloseStream. All three must agree, or the bytes sent
        /// no longer match ContentLength.
        /// </summary>
        private const string BOUNDARY = "------------09be26117d56";
        /// <summary>
        /// Local SOCKS5 port for FastUDP mode; Login sets 1000 when it could not read the port
        /// file.
        /// </summary>
        protected int proxyport;

        private async Task<string> GetExistPath(string dirname)
        {
            // Walks up from dirname, asking the server to change into each candidate, and returns
            // the deepest one that succeeds. Both a null reply and an error text move on to the
            // parent. If the prefixes run out to an empty string, the root "/" is returned.
            while (dirname != string.Empty)
            {
                string html = await GetWingWebResponseText(serverAddress + "/chdir.html?dir=" + System.Uri.EscapeDataString(dirname));
                if (html == null)
                {
                    dirname = Rush.GetPathPrefix(dirname);
                    continue;
                }
                if (html == "Operation successful!")
                {
                    return dirname;
                }
                dirname = Rush.GetPathPrefix(dirname);
            }

            return "/";
        }

        public async Task<bool> CreateDirectory_Internal(string dirname)
        {
            // Creates only the last segment inside its parent, in one request. It either returns
            // true or throws, on a null reply or on any other server text.
            string prefixDir = Rush.GetPathPrefix(dirname);
            string lasePart = Rush.GetPathLastPart(dirname);
            string html = await GetWingWebResponseText(serverAddress + "/mkdir.html?dir=" + System.Uri.EscapeDataString(lasePart) + "&nowpath=" + System.Uri.EscapeDataString(prefixDir));
            if (html == null)
            {
                throw new System.Exception(string.Format(Options.Lang[L.CREATE_DIRECTORY] + " {0} " + Options.Lang[L.FAILED], dirname));
            }

            if (html == "Operation successful!")
            {
                Log(FTPRushCore.LogLevel.Status, Options.Lang[L.CREATE_DIRECTORY] + " {0} " + Options.Lang[L.SUCCESSFULLY], dirname);
                return true;
            }
            else
            {
                throw new System.Exception(html);
            }
        }

        /// <summary>
        /// create directory 
        /// </summary>
        /// <param name="dirname"></param>
        public override async Task CreateDirectory(string dirname)
        {
            // Only the missing tail is created, one level at a time. For example, with dirname
            // "/a/b/c" and GetExistPath returning "/a/", the remainder "b/c" splits into b and c,
            // creating "/a/b/" and then "/a/b/c/".
            string existPath = await GetExistPath(dirname);
            if (existPath == dirname)
            {
                return;
            }

            string[] strList = dirname.Substring(existPath.Length).TrimEnd('/').Split('/');
            string pathName = existPath;
            foreach (var dir in strList)
            {
                pathName += dir + "/";
                if (!await CreateDirectory_Internal(pathName))
                { 
                    return;
                }
            }
        }

        /// <summary>
        /// delete file
        /// </summary>
        /// <param name="remoteName"></param>
        public override async Task DeleteFile(string remoteName, bool permanent = false)
        {
            // The server takes the parent folder as nowpath and the name as dir; isdir=0 marks a
            // file, while DeleteDir sends isdir=1 to the same page.
            string prefixDir = Rush.GetPathPrefix(remoteName);
            string lasePart = Rush.GetPathLastPart(remoteName);
            string html = await GetWingWebResponseText(serverAddress + "/rmdir.html?isdir=0&dir=" + System.Uri.EscapeDataString(lasePart) + "&nowpath=" + System.Uri.EscapeDataString(prefixDir));
            if (html == null)
            {
                throw new System.Exception(string.Format(Options.Lang[L.DELETE_FILE] + " {0} " + Options.Lang[L.FAILED], remoteName));
            }

            if (html == "Operation successful!")
            {
                Log(FTPRushCore.LogLevel.Status, Options.Lang[L.DELETE_FILE] + " {0} " + Options.Lang[L.SUCCESSFULLY], remoteName);
                return;
            }
            else
            {
                throw new System.Exception(html);
            }
        }

        /// <summary>
        /// delete directory
        /// </summary>
        /// <param name="dirname"></param>

        public override async Task DeleteDir(string dirname, bool permanent = false)
        {
            // This uses the same split and page as DeleteFile, with isdir=1 selecting directory
            // removal.
            string prefixDir = Rush.GetPathPrefix(dirname);
            string lasePart = Rush.GetPathLastPart(dirname);
            string html = await GetWingWebResponseText(serverAddress + "/rmdir.html?isdir=1&dir=" + System.Uri.EscapeDataString(lasePart) + "&nowpath=" + System.Uri.EscapeDataString(prefixDir));
            if (html == null)
            {
                throw new System.Exception(string.Format(Options.Lang[L.DELETE_DIRECTORY] + " {0} " + Options.Lang[L.FAILED], dirname));
            }

            if (html == "Operation successful!")
            {
                Log(FTPRushCore.LogLevel.Status, Options.Lang[L.DELETE_DIRECTORY] + " {0} " + Options.Lang[L.SUCCESSFULLY], dirname);
                return;
            }
            else
            {
                throw new System.Exception(html);
            }
        }

        /// <summary>
        /// list directory
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        public override async Task<List<RushFileInfo>> ListDir(string dir)
        {
            List<RushFileInfo> info_List = new List<RushFileInfo>();
            // The listing comes back as XML: alldata/dirdata holds one rowdata element per entry.
            string html = await GetWingWebResponseText(serverAddress + "/dir.html?nowpath=" + System.Uri.EscapeDataString(dir));
            if (html == null)
            {
                throw new System.Exception(string.Format(Options.Lang[L.LIST_DIRECTORY] + " {0} " + Options.Lang[L.FAILED], dir));
            }

            try
            {
                // ToList runs inside the try, so the deferred query is evaluated there. Any
                // missing element, bad date or bad size surfaces as
                // RushDirectoryNotFoundException.
                await Task.Run(() =>
                {
                    XElement root = XDocument.Parse(html).Element("alldata").Element("dirdata");
                    var data = from element in root.Elements("rowdata")
                               select new FTPRushCore.Models.RushFileInfo
                               {
                                   // Names arrive percent-encoded. The single date field fills all
                                   // three timestamps, and a dir value of "1" marks a directory.
                                   Name = System.Uri.UnescapeDataString(element.Element("name").Value),
                                   LastWriteTime = System.DateTime.Parse(element.Element("date").Value),
                                   LastAccessTime = System.DateTime.Parse(element.Element("date").Value),
                                   CreationTime = System.DateTime.Parse(element.Element("date").Value),
                                   MD5 = element.Element("md5").Value,
                                   Dir = (element.Element("dir").Value == "1"),
                                   Size = long.Parse(element.Element("size").Value),
                               };
                    info_List = data.ToList();
                });

            }
            catch(System.Exception)
            {
                throw new RushDirectoryNotFoundException();
            }

            return info_List;
        }

        public async Task<HttpWebRequest> CreateWingWebRequest(string url)
        {
            // FastUDP requests go through the local SOCKS5 proxy on the loopback address;
            // otherwise the base request is used.
            if (Server.FastUDPMode)
            {
                // The 1000 set by Login triggers one more read of the port file after a two-second
                // wait, with 18899 used if that read fails too. Once replaced, the port stays
                // until the next Login, so only the first request pays the delay.
                if (proxyport == 1000)
                {
                    
                    try
                    {
                        await Task.Delay(2000);
                        string str = System.IO.File.ReadAllText(Rush.FileHelper.GetSettingFolder() + "proxyport");
                        proxyport = int.Parse(str);
                    }
                    catch (System.Exception)
                    {
                        proxyport = 18899;
                    }
                }
                var proxy = new WebProxy(new Uri("socks5://127.0.0.1:" + proxyport));
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Proxy = null;
                request.Proxy = proxy;
                return request;
            }
            else
            {
                return await CreateWebRequest(url);
            }
        }

        private async Task WingWebLogin()
        {
            if (Server.Host.IndexOf("://") != -1)
            {
                serverAddress = string.Format("{0}:{1}", Server.Host, Server.Port);
            }
            else if (Server.UseHTTPS)
            {
                serverAddress = string.Format("https://{0}:{1}", Server.Host, Server.Port);
            }
            else
            {
                serverAddress = string.Format("http://{0}:{1}", Server.Host, Server.Port);
            }

            string user, password;
            // Ask prompts the user each time. A null user or password from the prompt means the
            // prompt was cancelled and aborts with RushCancelException.
            if(Server.LoginType == LoginType.Ask)
            {
                var ret = await Rush.AskPassWord(Server);
                if(ret.Item1 == null || ret.Item2 == null)
                {
                    throw new RushCancelException();
                }

                user = ret.Item1;
                password = ret.Item2;
            }
            else if(Server.LoginType == LoginType.Anonymous)
            {
                user = "anonymous";
                password = "anonymous";
            }
            else
            {
                user = Server.Username;
                password = Server.Password;
            }

            // The credentials travel in the query string, with null values sent as empty strings;
            // PasswordUrlFilter below cuts such text at &password=.
            HttpWebRequest request = await CreateWingWebRequest(serverAddress + "/loginok.html?username=" + System.Uri.EscapeDataString(user ?? string.Empty) + "&password=" + System.Uri.EscapeDataString(password ?? string.Empty));
            LogRequest(request);
            // Setting a container lets the response expose its cookies, which become the session
            // cookies below.
            request.CookieContainer = new CookieContainer();


            using (HttpWebResponse response = await GetWebResponse(request))
            {
                string html = await AbstractWebClient.ReadResponseBody(response);

                // Success is detected by the page mentioning main.html past its first character.
                // The mismatch text gives the invalid-credentials message, and anything else gives
                // a generic login failure.
                if (html.IndexOf("main.html") > 0)
                {
                    bLoggedIn = true;
                    cookies = response.Cookies;
                }
                else if (html.IndexOf("username and password do not match") > 0)
                {
                    throw new System.Exception(FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.INVALID_USER_PASS]);
                }
                else
                {
                    throw new System.Exception(FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.LOGIN] + " " + FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.FAILED]);
                }
            }
        }

        /// <summary>
        /// login to Server
        /// </summary>
        /// <param name="serverItem"></param>
        public override async Task Login(Server serverItem)
        {
            // In FastUDP mode, the proxy process is started if none named ftprush_proxy is
            // running, then the port is read from the proxyport file in the settings folder.
            if (serverItem.FastUDPMode)
            {
                var procs = System.Diagnostics.Process.GetProcessesByName("ftprush_proxy");
                if (procs.Length == 0)
                {
                    var myprocess = new System.Diagnostics.Process();
                    myprocess.StartInfo.FileName = Rush.ProgramLocation + "ftprush_proxy";
                    myprocess.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    myprocess.StartInfo.CreateNoWindow = true;
                    myprocess.Start();
                }
                try
                {
                    string str = System.IO.File.ReadAllText(Rush.FileHelper.GetSettingFolder() + "proxyport");
                    proxyport = int.Parse(str);
                }
                catch (System.Exception)
                {
                    // This value tells CreateWingWebRequest to wait and read the file again.
                    proxyport = 1000;
                }

                Log(FTPRushCore.LogLevel.Status, "Try to establish FastUDP connection, it requires Wing Gateway installed on the server side");
            }

            await base.Login(serverItem);
            await WingWebLogin();
        }

        private async Task<string> GetWingWebResponseText(string strUri)
        {
            // Each call builds a fresh container from the login cookies, so cookies set by this
            // response are not kept for later requests.
            Uri uri = new Uri(strUri);
            HttpWebRequest request = await CreateWingWebRequest(strUri);
            request.CookieContainer = new CookieContainer();
            request.CookieContainer.Add(uri, cookies);
            LogRequest(request);
            var html = await GetWebResponseText(request);

            // An expired session, with or without a trailing newline, triggers a fresh login that
            // replaces the cookies, and then the same URL is requested again. Callers treat a null
            // result as failure.
            if (html == "session expired\n" || html == "session expired")
            {
                await WingWebLogin();
                html = await GetWingWebResponseText(strUri);
            }

            return html;
        }

        protected override async Task<long> GetServerFileSize(string filename)
        {
            string prefixDir = Rush.GetPathPrefix(filename);
            string lasePart = Rush.GetPathLastPart(filename);
            // Sends the download request only to read its Content-Length. The result is -1 when
            // the header is missing or the server answers 404; any other WebException is rethrown.
            string strUrl = serverAddress + "/main.html?download&filename=" + System.Uri.EscapeDataString(lasePart) + "&nowpath=" + System.Uri.EscapeDataString(prefixDir);
            HttpWebRequest request = await CreateWingWebRequest(strUrl);
            LogRequest(request);
            request.CookieContainer = new CookieContainer();
            request.CookieContainer.Add(new Uri(strUrl), cookies);

            try
            {
                using (HttpWebResponse response = await GetWebResponse(request))
                {
                    WebHeaderCollection webHeader = response.Headers;
                    if (webHeader[HttpResponseHeader.ContentLength] != null)
                    {
                        return System.Convert.ToInt64(webHeader[HttpResponseHeader.ContentLength]);
                    }
                    return -1;
                }
            }
            catch (WebException e)
            {
                var response = e.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                {
                    response.Dispose();
                    return -1;
                }

                throw e;
            }
        }

        public override async Task<Stream> OnDownloadStart(TransferItem transferItem)
        {
            string prefixDir = Rush.GetPathPrefix(transferItem.SourceName);
            string lasePart = Rush.GetPathLastPart(transferItem.SourceName);
            string strUrl = serverAddress + "/main.html?download&filename=" + System.Uri.EscapeDataString(lasePart) + "&nowpath=" + System.Uri.EscapeDataString(prefixDir);
            HttpWebRequest request = await CreateWingWebRequest(strUrl);
            request.CookieContainer = new CookieContainer();
            request.CookieContainer.Add(new Uri(strUrl), cookies);
            // For a resumed download, the Range header asks for bytes from the already-transferred
            // offset, so Content-Length covers only the remainder; e.g. 400 done plus 600 returned
            // gives a Size of 1000.
            request.AddRange(transferItem.Transfered);
            LogRequest(request);

            HttpWebResponse response = await GetWebResponse(request);
            WebHeaderCollection webHeader = response.Headers;
            if (webHeader[HttpResponseHeader.ContentLength] != null)
            {
                transferItem.Size = transferItem.Transfered + System.Convert.ToInt64(webHeader[HttpResponseHeader.ContentLength]);
            }
            // The response is left open, and the caller owns the returned stream.
            return response.GetResponseStream();
        }

        public override async Task OnCloseStream(Stream stream, bool bUpload)
        {
            if (bUpload)
            {
                // Uploads need the closing boundary after the file bytes. It is the same trailer
                // that OnUploadStart counted in ContentLength.
                byte[] boundaryBuffer = encoding.GetBytes("\r\n--" + BOUNDARY + "--");
                await WriteAsync(stream, boundaryBuffer, boundaryBuffer.Length);
            }

            await base.OnCloseStream(stream, bUpload);
        }

        public override async Task<Stream> OnUploadStart(TransferItem transferItem)
        {
            // The target is split into its folder, sent as nowpath, and its file name, which goes
            // into the multipart header.
            string escapeURI = System.Uri.EscapeDataString(Rush.GetPathPrefix(transferItem.TargetName));
            string strName = Rush.GetPathLastPart(transferItem.TargetName);
            string strUrl = serverAddress + "/uploadok.html?nowpath=" + escapeURI;
            HttpWebRequest request = await CreateWingWebRequest(strUrl);
            request.AllowWriteStreamBuffering = false;
            request.CookieContainer = new CookieContainer();
            request.CookieContainer.Add(new Uri(strUrl), cookies);

            request.Method = "POST";
            string header = "--" + BOUNDARY + "\r\n";
            header += ("Content-Disposition: form-data; name=\"" + "file" +
                                    "\"; filename=\"" + strName + "\"\r\n");
            header += ("Content-Type: " + "application/octet-stream" + "\r\n\r\n");

            byte[] headerbytes = encoding.GetBytes(header);

            request.ContentType = "multipart/form-data; boundary=" + BOUNDARY;
            request.KeepAlive = true;
            request.UserAgent = "shockwave flash";

            request.AllowReadStreamBuffering = false;
            request.AllowWriteStreamBuffering = false;

            // ContentLength is the header plus the file size plus the trailer. When resuming, the
            // bytes already sent are subtracted, e.g. a size of 1000 with 400 transferred leaves
            // header + 600 + trailer.
            long requestLength = headerbytes.Length;
            requestLength += transferItem.Size;
            requestLength += encoding.GetBytes("\r\n--" + BOUNDARY + "--").Length;
            if (transferItem.Transfered > 0)
            {
                request.AddRange(transferItem.Transfered);
                request.ContentLength = requestLength - transferItem.Transfered;
            }
            else
            {
                request.ContentLength = requestLength;
            }

            // Keeps the request on the transfer item for the later stages of the transfer.
            transferItem.ExtraData = request;
            LogRequest(request);

            // Only the opening multipart header is written here; the caller writes the file bytes
            // and OnCloseStream adds the trailer.
            Stream reqStream = await GetWebRequestStream(request);
            await WriteAsync(reqStream, headerbytes, headerbytes.Length);
            return reqStream;
        }

        /// <summary>
        /// check weather the client is connceted
        /// </summary>
        /// <returns></returns>
        public override bool IsConnected()
        {
            return bLoggedIn;
        }

        /// <summary>
        /// close the web service
        /// </summary>
        public override async Task Close()
        {
            // Logout is sent only after a successful login, using the session cookies. The flag is
            // cleared afterwards, so a second Close does no more than the base close.
            await base.Close();
            if (bLoggedIn)
            {
                string strUrl = serverAddress + "/logout.html";
                HttpWebRequest request = await CreateWingWebRequest(strUrl);
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(new Uri(strUrl), cookies);
                await Task.Run(() => {
                    request.GetResponse().Dispose();
                });
                bLoggedIn = false;
            }
        }

        public override async Task RenameFile(string oldname, string newname)
        {
            // Success here is the exact reply "Operation successful!" followed by a newline; any
            // other text is thrown as the message.
            string html = await GetWingWebResponseText(serverAddress + "/rename.html?oldname=" + System.Uri.EscapeDataString(oldname) + "&newname=" + System.Uri.EscapeDataString(newname));
            if (html == null)
            {
                throw new System.Exception(string.Format(Options.Lang[L.RENAME_FILE] + " {0} " + Options.Lang[L.FAILED], oldname));
            }

            if (html == ("Operation successful!\n"))
            {
                return;
            }
            else
            {
                throw new System.Exception(html);
            }
        }

        protected override string PasswordUrlFilter(string log)
        {
            // Everything from &password= to the end of the text is masked, e.g.
            // ...?username=u&password=p becomes ...?username=u&password=******.
            if (log.IndexOf("&password=") != -1)
            {
                string str = log.Substring(log.IndexOf("&password="));
                return log.Replace(str, "&password=******");
            }
            else
            {
                return log;
            }
        }

        protected override string PasswordHeaderFilter(string log)
        {
            // Likewise masks everything from UID= to the end of the header text with a fixed run
            // of asterisks.
            if (log.IndexOf("UID=") != -1)
            {
                string str = log.Substring(log.IndexOf("UID="));
                return log.Replace(str, "UID=************************");
            }
            else
            {
                return log;
            }
        }
    }
}
