/*
 * Implements a WebDAV client on top of AbstractWebClient using HttpWebRequest with the WebDAV and
 * HTTP verbs PROPFIND, MKCOL, DELETE, MOVE, PUT and the default GET. Every request is built by
 * CreateWebDavRequest, which appends the given path to the base address from GetWebAddress and
 * adds a Basic Authorization header unless the login is anonymous. ListDir parses the PROPFIND XML
 * after stripping namespaces and turns a 404 into RushDirectoryNotFoundException. GetExistPath
 * relies on that exception when CreateDirectory walks up to the nearest existing parent before
 * creating each missing level. Downloads resume with a Range header; uploads always restart from
 * zero with a PUT.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FluentFTP;
using System.Net;
using System.Linq;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using System.Xml.Linq;
using System.Threading.Tasks;

/// <summary>
/// WebDAV protocol implementation
/// </summary>
namespace FTPRushCore.Protocol.WebDAV
{
    [Protocol("WebDAV", Models.ServerProtocol.WebDAV)]
    public class WebDAVService : AbstractWebClient
    {
        /// <summary>
        /// find out which parent dir of dirname exists
        /// </summary>
        private async Task<string> GetExistPath(string dirname)
        {
            // Each failed listing shortens the path with Rush.GetPathPrefix. The loop ends when a
            // listing succeeds or the path becomes empty, and in the empty case the root "/" is
            // assumed.
            while (dirname != string.Empty)
            {
                try
                {
                    // Only RushDirectoryNotFoundException is caught, so authentication, network or
                    // parse failures from ListDir propagate to the caller instead of moving up a
                    // level.
                    await ListDir(dirname);
                    return dirname;
                }
                catch (RushDirectoryNotFoundException)
                {
                    dirname = Rush.GetPathPrefix(dirname);
                    continue;
                }
            }

            return "/";
        }

        public override async Task CreateDirectory(string dirname)
        {
            // find out which parent dir of dirname exists
            var existDir = await GetExistPath(dirname);
            
            if (existDir == dirname)
            {
                return;
            }

            // The part of the path below the existing parent is split into levels. For example,
            // with existDir "/a/" and dirname "/a/b/c", the remainder "b/c" splits into "b" and
            // "c".
            var newDirs = dirname.Substring(existDir.Length).TrimEnd('/').Split('/');
            var pathName = existDir;

            foreach (var d in newDirs)
            {
                pathName += d + "/";
                // Levels are created parent first, each ending in "/", because MKCOL needs the
                // parent collection to exist. The example gives "/a/b/" and then "/a/b/c/".
                await CreateDirectory_Internal(pathName);
            }
        }

        private async Task CreateDirectory_Internal(string dirname)
        {
            HttpWebRequest req = await CreateWebDavRequest(dirname);
            req.Method = "MKCOL";
            LogRequest(req);
            string resp = await GetWebResponseText(req);

            // A null response text from GetWebResponseText is treated as failure and reported with
            // localized messages.
            if (resp == null)
            {
                throw new Exception(Options.Lang[L.CREATE_DIRECTORY] + " " + dirname + " " + Options.Lang[L.FAILED]);
            }
        }

        public override async Task DeleteFile(string remoteName, bool permanent = false)
        {
            HttpWebRequest req = await CreateWebDavRequest(remoteName);
            req.Method = "DELETE";
            LogRequest(req);
            string resp = await GetWebResponseText(req);

            if (resp == null)
            {
                throw new Exception(Options.Lang[L.DELETE_FILE] + " " + remoteName + " " + Options.Lang[L.FAILED]);
            }
        }

        /// <summary>
        /// delete the namespace prefixes in xml, eg. <lp1:macos-finder-infots xmlns:lp1="http://www.apple.com/webdav_fs/props"/>
        /// </summary>
        private static XElement RemoveAllNamespaces(XElement xmlDocument)
        {
            // Leaf elements are rebuilt under their local name and keep their text and attributes.
            // Elements with children keep only their recursively rebuilt child elements. After
            // this, lookups can use plain names such as "response" and "href".
            if (!xmlDocument.HasElements)
            {
                XElement xElement = new XElement(xmlDocument.Name.LocalName);
                xElement.Value = xmlDocument.Value;

                foreach (XAttribute attribute in xmlDocument.Attributes())
                    xElement.Add(attribute);

                return xElement;
            }
            return new XElement(xmlDocument.Name.LocalName, xmlDocument.Elements().Select(el => RemoveAllNamespaces(el)));
        }

        public override async Task<List<RushFileInfo>> ListDir(string dir)
        {
            var files = new List<RushFileInfo>();
            HttpWebRequest req = await CreateWebDavRequest(dir);
            req.Method = "PROPFIND";
            // Depth 1 limits the answer to the collection itself and its direct children.
            req.Headers.Add("Depth", "1");
            LogRequest(req);

            try
            {
                string resp = await GetWebResponseText(req);

                if (resp == null)
                {
                    throw new Exception(Options.Lang[L.LIST_DIRECTORY] + " " + dir + " " + Options.Lang[L.FAILED]);
                }

                var xml = RemoveAllNamespaces(XElement.Parse(resp));
                bool isFirst = true;
                string uri = string.Empty;

                // The first response describes the requested directory itself, so it is not added
                // to the list. Its href becomes the base that is cut from every later href.
                foreach (XElement item in xml.Elements())
                {
                    if (isFirst && item.Name == "response")
                    {
                        // get base path
                        uri = item.Element("href").Value;
                        isFirst = false;
                    }
                    else
                    {
                        RushFileInfo rfi = new RushFileInfo();

                        if (item.Name == "response")
                        {
                            // Example: with base "/dav/docs/" and href "/dav/docs/My%20File.txt",
                            // the name becomes "My%20File.txt" and then "My File.txt". Trim('/')
                            // drops the trailing slash that collection hrefs carry.
                            rfi.Name = Uri.UnescapeDataString(item.Element("href").Value.Replace(uri, string.Empty).Trim('/'));
                            var prop = item.Element("propstat").Element("prop");

                            // Only getlastmodified is read, so write, access and creation times
                            // all get this one value.
                            DateTime lastModified = DateTime.Parse(prop.Element("getlastmodified").Value);
                            rfi.LastWriteTime = lastModified;
                            rfi.LastAccessTime = rfi.LastWriteTime;
                            rfi.CreationTime = rfi.LastWriteTime;

                            // An explicit iscollection flag wins, with "1" meaning directory.
                            // Otherwise, a collection element inside resourcetype marks a
                            // directory.
                            if (prop.Element("iscollection") != null)
                            {
                                rfi.Dir = prop.Element("iscollection").Value == "1";
                            }
                            else if (prop.Element("resourcetype").Element("collection") != null)
                            {
                                rfi.Dir = true;
                            }
                            else
                            {
                                rfi.Dir = false;
                            }

                            // Entries without getcontentlength, typically collections, get size 0.
                            if (prop.Element("getcontentlength") != null)
                            {
                                rfi.Size = Int64.Parse(prop.Element("getcontentlength").Value);
                            }
                            else
                            {
                                rfi.Size = 0;
                            }

                            files.Add(rfi);
                        }
                    }
                }
                return files;
            }
            catch (WebException exception)
            {
                HttpWebResponse exResp = exception.Response as HttpWebResponse;
                
                if (exResp != null)
                {
                    // Only a 404 becomes RushDirectoryNotFoundException, which is the signal
                    // GetExistPath walks up on. Other web errors are rethrown.
                    if (exResp.StatusCode == HttpStatusCode.NotFound)
                    {
                        exResp.Dispose();
                        throw new RushDirectoryNotFoundException();
                    }
                }

                throw exception;
            }
            catch (System.Xml.XmlException)
            {
                // Malformed XML is reported as an ordinary listing failure.
                throw new Exception(Options.Lang[L.LIST_DIRECTORY] + " " + dir + " " + Options.Lang[L.FAILED]);
            }
        }

        private string GetWebAddress()
        {
            Uri baseUri;

            if (Server.Host.IndexOf("://") == -1)
            {
                baseUri = new Uri("http://" + Server.Host);
            }
            else
            {
                baseUri = new Uri(Server.Host);
            }

            if (Server.UseHTTPS)
            {
                return string.Format("https://{0}:{1}{2}", baseUri.Host, Server.Port, baseUri.AbsolutePath.TrimEnd('/'));
            }
            else
            {
                return string.Format("http://{0}:{1}{2}", baseUri.Host, Server.Port, baseUri.AbsolutePath.TrimEnd('/'));
            }
        }

        private async Task<HttpWebRequest> CreateWebDavRequest(string urlParam)
        {
            // The path is appended as given, without encoding.
            HttpWebRequest request = await CreateWebRequest(GetWebAddress() + urlParam);

            //Pass Username and Password in the header for Basic Authentication
            if (Server.LoginType != LoginType.Anonymous)
            {
                string username;
                string password;

                if (Server.LoginType == LoginType.Ask)
                {
                    // With LoginType.Ask the user is prompted on every request, and a null user
                    // name or password cancels the operation.
                    var pwd = await Rush.AskPassWord(Server);

                    if (pwd.Item1 == null || pwd.Item2 == null)
                    {
                        throw new RushCancelException();
                    }

                    username = pwd.Item1;
                    password = pwd.Item2;
                }
                else
                {
                    username = Server.Username;
                    password = Server.Password;
                }

                var authInfo = string.Format("{0}:{1}", username, password);
                // Basic authentication sends "user:password" as UTF-8 bytes in Base64.
                byte[] asciiBytes = Encoding.UTF8.GetBytes(authInfo);
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(asciiBytes);
            }

            return request;
        }

        protected override async Task<long> GetServerFileSize(string filename)
        {
            // No method is set, so this is a plain GET, and only the Content-Length header is
            // read.
            HttpWebRequest clientRequest = await CreateWebDavRequest(filename);
            LogRequest(clientRequest);

            try
            {
                using (HttpWebResponse response = await GetWebResponse(clientRequest))
                {
                    WebHeaderCollection whc = response.Headers;
                    if (whc[HttpResponseHeader.ContentLength] != null)
                    {
                        return Convert.ToInt64(whc[HttpResponseHeader.ContentLength]);
                    }

                    // Returns -1 when the header is missing; a 404 below also gives -1.
                    return -1;
                }
            }
            catch (WebException exception)
            {
                HttpWebResponse exResp = exception.Response as HttpWebResponse;
                
                if (exResp != null)
                {
                    if (exResp.StatusCode == HttpStatusCode.NotFound)
                    {
                        exResp.Dispose();
                        return -1;
                    }
                }

                throw exception;
            }
        }

        public override async Task<Stream> OnDownloadStart(TransferItem transferItem)
        {
            HttpWebRequest clientRequest = await CreateWebDavRequest(transferItem.SourceName);
            // The range starts at the bytes already transferred, so the response's Content-Length
            // is the remaining part. Example: 1000 bytes transferred plus a header of 4000 sets
            // Size to 5000.
            clientRequest.AddRange(transferItem.Transfered);
            LogRequest(clientRequest);

            HttpWebResponse response = await GetWebResponse(clientRequest);

            WebHeaderCollection whc = response.Headers;

            if (whc[HttpResponseHeader.ContentLength] != null)
            {
                transferItem.Size = transferItem.Transfered + Convert.ToInt64(whc[HttpResponseHeader.ContentLength]);
            }

            // The response is not disposed here, because the returned stream is still in use.
            return response.GetResponseStream();
        }

        public override async Task<TransferFileInfo> GetUploadFileInfo(string filename)
        {
            return await GetUploadFileInfo_NoAppend(filename);
        }

        public override async Task<Stream> OnUploadStart(TransferItem transferItem)
        {
            // Uploads never append: the count is reset to zero and the whole file is sent.
            transferItem.Transfered = 0;
            HttpWebRequest clientRequest = await CreateWebDavRequest(transferItem.TargetName);
            clientRequest.Method = "PUT";
            // Buffering is turned off, and ContentLength is set in advance, so the body streams
            // straight to the server.
            clientRequest.AllowWriteStreamBuffering = false;
            clientRequest.AllowReadStreamBuffering = false;
            clientRequest.ContentLength = transferItem.Size;
            // The request is kept on the transfer item, since its response can only be read after
            // the body stream is written.
            transferItem.ExtraData = clientRequest;
            LogRequest(clientRequest);

            return await GetWebRequestStream(clientRequest);
        }

        private string UrlEncode(string str)
        {
            // Encoding is undone for "=", "/", "&" and ":", and "+" becomes "%20", so separators
            // stay intact. Example: "/a b/c.txt" becomes "%2Fa+b%2Fc.txt" and then "/a%20b/c.txt".
            return WebUtility.UrlEncode(str).Replace("%3D", "=")
                .Replace("%2F", "/")
                .Replace("+", "%20")
                .Replace("%26", "&")
                .Replace("%3A", ":");
        }

        public override async Task RenameFile(string oldname, string newname)
        {
            HttpWebRequest req = await CreateWebDavRequest(oldname);
            req.Method = "MOVE";
            // MOVE takes the new location as an absolute URL in the Destination header.
            req.Headers.Add("Destination", GetWebAddress() + UrlEncode(newname));
            LogRequest(req);
            string resp = await GetWebResponseText(req);

            if (resp == null)
            {
                throw new Exception(Options.Lang[L.RENAME_FILE] + " " + oldname + " " + Options.Lang[L.FAILED]);
            }
        }

        public override bool IsConnected()
        {
            // Only checks that a host is set; no request is made.
            return Server.Host != string.Empty;
        }

        protected override string PasswordHeaderFilter(string log)
        {
            if (log.IndexOf("Authorization") != -1)
            {
                // Everything from the first "Authorization" to the end of the log text is replaced
                // with a mask, so any headers logged after it are hidden too.
                string hide = log.Substring(log.IndexOf("Authorization"));
                return log.Replace(hide, "Authorization: ************************");
            }

            return log;
        }
    }
}
