/*
 * Holds one site's connection settings and keeps bound views current: setters raise change events
 * for their own property and for the derived DisplayText and ItSelf. The shared Server.Local
 * instance stands for the local side and is recognised by reference. Before JSON writing,
 * OnSerializingMethod blanks the fields a protocol does not use and moves Password, and
 * RefreshToken when SaveToken is set, into Base64 fields; OnDeserializedMethod reverses that after
 * reading. GetProxy maps ProxyServerIndex onto the global proxy list, and GetFileFilter and
 * SkipTransfer check this site's filters before the global ones.
 */
using FTPRushCore.Protocol;
using FTPRushCore.Settings;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FTPRushCore.Models
{
    public class Server : BaseModel
    {
        private ServerProtocol _serverProtocol = ServerProtocol.FTP;
        private string _host = string.Empty;
        private string _username = string.Empty;
        private string _name = string.Empty;
        private int _port = 0;
        private bool _isSelected = false;

        public string Name
        {
            get
            {
                // A reference comparison, since neither Server nor BaseModel declares operator ==;
                // only the shared Local instance shows the localized name, whatever _name holds.
                if (this == Server.Local)
                {
                    return Options.Lang[L.LOCAL];
                }

                return _name;
            }
            set
            {
                SetProperty(ref _name, value);
            }
        }

        public string Host
        {
            get
            {
                return _host;
            }
            set
            {
                SetProperty(ref _host, value);
                // DisplayText is built from Host, Port and Username, so each of these setters
                // raises it too, even when the value did not change.
                OnPropertyChanged("DisplayText");
            }
        }

        public int Port
        {
            get
            {
                return _port;
            }

            set
            {
                SetProperty(ref _port, value);
                OnPropertyChanged("DisplayText");
            }
        }

        public string Username
        {
            get
            {
                return _username;
            }

            set
            {
                SetProperty(ref _username, value);
                OnPropertyChanged("DisplayText");
            }
        }

        public ServerProtocol Protocol
        {
            get
            {
                return _serverProtocol;
            }

            set
            {
                // 只有新创建的 server 会进入这里
                if (Port == 0)
                {
                    // Defaults are FTP 21, SFTP 22 and WingWeb 80, and any other protocol leaves
                    // Port at 0. The constructor's own Protocol assignment already sets Port to 21
                    // this way, so a later protocol change keeps the existing port unless Port is
                    // first set back to 0.
                    if (value == ServerProtocol.FTP)
                    {
                        Port = 21;
                    }
                    else if (value == ServerProtocol.SFTP)
                    {
                        Port = 22;
                    }
                    else if (value == ServerProtocol.WingWeb)
                    {
                        Port = 80;
                    }
                }

                // Port is updated before the protocol itself, so the DisplayText event raised by
                // the Port setter still sees the old protocol; the events below refresh it with
                // the new one.
                SetProperty(ref _serverProtocol, value);
                OnPropertyChanged("DisplayText");
                // ItSelf returns this object, so raising it makes bindings that take the whole
                // Server read it again after a protocol change.
                OnPropertyChanged("ItSelf");
            }
        }

        [JsonIgnore]
        public Server ItSelf
        {
            get
            {
                return this;
            }
        }

        public LoginType LoginType { get; set; }

        [JsonIgnore]
        public bool RememberAskPass { get; set; }

        [JsonIgnore]
        public string AskPass { get; set; }

        [JsonIgnore]
        public string AskUser { get; set; }

        /// <summary>
        /// 0 takes the global proxy choice, 1 means no proxy, and 2 or more picks
        /// Options.Setting.ProxyServers[index - 2]; see GetProxy.
        /// </summary>
        public int ProxyServerIndex { get; set; }
        /// <summary>
        /// Password is not written to JSON directly; Base64Password carries it, filled and read by
        /// the serialization hooks below.
        /// </summary>
        [JsonIgnore]
        public string Password { get; set; }
        public string Base64Password { get; set; }
        public string Notes { get; set; }
        public string DefaultLocalPath { get; set; }
        public string DefaultRemotePath { get; set; }
        public FTPEnryptMode FTPEnryptMode { get; set; }
        public bool UseHTTPS { get; set; }
        /// <summary>
        /// Three rule sets, filled in the constructor; TransferItem.GetTargetExist picks one by the
        /// transfer direction's integer value when OverwriteGlobalFileExistRules is set.
        /// </summary>
        public TargetExistRule[] TargetExistRules { get; set; } = new TargetExistRule[3];
        public bool OverwriteGlobalFileExistRules { get; set; }
        public bool IncludeGlobalFileFilter { get; set; }
        public List<RushFileFilter> FileFilters { get; set; }
        public List<BookMark> BookMarks { get; set; }
        public bool SaveToken { get; set; }
        public bool FastUDPMode { get; set; }

        /// <summary>
        /// RefreshToken lives only in memory; Base64Token carries it to JSON, and only when
        /// SaveToken is true.
        /// </summary>
        [JsonIgnore]
        public string RefreshToken { get; set; }
        public string Base64Token { get; set; }

        public Server()
        {
            Protocol = ServerProtocol.FTP;
            ProxyServerIndex = 0;
            LoginType = LoginType.Normal;
            RememberAskPass = true;
            AskPass = string.Empty;
            AskUser = string.Empty;
            Password = string.Empty;
            Base64Password = string.Empty;
            RefreshToken = string.Empty;
            Base64Token = string.Empty;                    
            DefaultLocalPath = string.Empty;
            DefaultRemotePath = string.Empty;
            FTPEnryptMode = FTPEnryptMode.PlainText;
            UseHTTPS = false;
            OverwriteGlobalFileExistRules = false;
            IncludeGlobalFileFilter = true;
            SaveToken = true;
            FastUDPMode = false;

            // Each slot gets its own rule object with every answer Ask, since a new array holds
            // null entries.
            TargetExistRules[0] = new TargetExistRule();
            TargetExistRules[1] = new TargetExistRule();
            TargetExistRules[2] = new TargetExistRule();
            FileFilters = new List<RushFileFilter>();
            BookMarks = new List<BookMark>();
        }

        [JsonIgnore]
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                SetProperty(ref _isSelected, value);
            }
        }

        [JsonIgnore]
        public String DisplayText
        {
            get
            {
                // A non-empty name from the site settings wins; otherwise protocols with host,
                // port and user show as Protocol(user@host:port), for example FTP with user u,
                // host h and port 21 gives FTP(u@h:21), the Local protocol shows the localized
                // local label, and any other protocol shows its name.
                String name = SiteManager.SiteSetting.GetServerName(this);
                if (!String.IsNullOrEmpty(name))
                {
                    return name;
                }
                if (ProtocolHelper.HasHostPortUserPass(Protocol))
                {
                    return String.Format("{0}({1}@{2}:{3})", Protocol.ToString(), Username, Host, Port);
                }
                else if (Protocol == ServerProtocol.Local)
                {
                    return Options.Lang[L.LOCAL];
                }
                else
                {
                    return Protocol.ToString();
                }
            }
        }

        /// <summary>
        /// GetTransferType and the Name getter compare against this exact object, so a separate
        /// Server with Protocol Local is not treated as local there.
        /// </summary>
        public static Server Local = new Server { Protocol = ServerProtocol.Local, IncludeGlobalFileFilter = true, OverwriteGlobalFileExistRules = false };
        /// <summary>
        /// Two servers are the same when their GetKey strings match: name, notes, paths, filters
        /// and bookmarks do not count, while password, token and proxy choice do; null gives false.
        /// </summary>
        public bool IsSameServer(Server serverItem)
        {
            if(serverItem == null)
            {
                return false;
            }

            return GetKey() == serverItem.GetKey();
        }

        public void Trim()
        {
            // Trims spaces only, not tabs or other whitespace; Host and Username must not be null.
            Host = Host.TrimStart(' ').TrimEnd(' ');
            Username = Username.TrimStart(' ').TrimEnd(' ');
        }

        public String GetKey()
        {
            // The parts are appended with no separator, and the key holds Password and
            // RefreshToken as they are, so it changes whenever the credentials change.
            return Protocol.ToString() + Host + Port.ToString() + Username + Password + ProxyServerIndex.ToString()
                + RefreshToken + FTPEnryptMode.ToString() + UseHTTPS.ToString() + FastUDPMode.ToString();
        }

        public Proxy GetProxy()
        {
            int index = ProxyServerIndex;
            if (index == 1)
            {// 不使用代理
                return null;
            }

            if (index == 0)
            {// 使用全局代理
                index = Options.Setting.ProxyServerIndex + 1;
            }

            // Shifts the two-based site index to a list index: site index 3 gives ProxyServers[1];
            // site index 0 with global index 2 becomes 3 and also gives ProxyServers[1]; global
            // index 0 becomes -1, so no proxy.
            index -= 2;
            if (index >= Options.Setting.ProxyServers.Count || index < 0)
            {
                return null;
            }

            return Options.Setting.ProxyServers[index];
        }

        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            try
            {
                // Blanks the fields the protocol does not use on this live object, so its setters
                // raise change events while it is saved; OAuth protocols also lose Username and
                // Password.
                if (ProtocolHelper.OnlyHasUserPass(Protocol))
                {
                    Host = String.Empty;
                    Port = 0;
                    FTPEnryptMode = FTPEnryptMode.PlainText;
                    UseHTTPS = false;
                }

                if (ProtocolHelper.IsOAuthProtocol(Protocol))
                {
                    Host = String.Empty;
                    Port = 0;
                    Username = String.Empty;
                    Password = String.Empty;
                    FTPEnryptMode = FTPEnryptMode.PlainText;
                    UseHTTPS = false;
                }

                // a cleared password, or a token not to be saved, leaves none of its old copy behind
                Base64Password = String.Empty;
                Base64Token = String.Empty;
                if (!String.IsNullOrEmpty(Password))
                {
                    Byte[] passwordBytes = System.Text.Encoding.Default.GetBytes(Password);
                    Base64Password = Convert.ToBase64String(passwordBytes);
                }

                // With SaveToken false, Base64Token stays empty and the refresh token is not
                // written.
                if (SaveToken)
                {
                    if (!string.IsNullOrEmpty(RefreshToken))
                    {
                        Byte[] tokenBytes = System.Text.Encoding.Default.GetBytes(RefreshToken);
                        Base64Token = Convert.ToBase64String(tokenBytes);
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // One try covers both decodes: a malformed Base64Password throws FormatException
            // before the token is read, so both stay as the constructor left them, empty.
            try
            {
                if (!String.IsNullOrEmpty(Base64Password))
                {
                    Byte[] passwordBytes = Convert.FromBase64String(Base64Password);
                    Password = System.Text.Encoding.Default.GetString(passwordBytes);
                }

                // SaveToken is already read from the JSON when this hook runs, so a site saved
                // with SaveToken false gets no token back.
                if (SaveToken)
                {
                    if (!String.IsNullOrEmpty(Base64Token))
                    {
                        Byte[] tokenBytes = Convert.FromBase64String(Base64Token);
                        RefreshToken = System.Text.Encoding.Default.GetString(tokenBytes);
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// The first matching filter wins, searching this site's list before the global one, and
        /// the global list only when IncludeGlobalFileFilter is set; null when nothing matches.
        /// </summary>
        public RushFileFilter GetFileFilter(String name, bool isDir)
        {
            foreach(var filter in FileFilters)
            {
                if(filter.Match(name, isDir))
                {
                    return filter;
                }
            }

            if(IncludeGlobalFileFilter)
            {
                foreach (var filter in Options.Setting.FileFilters)
                {
                    if (filter.Match(name, isDir))
                    {
                        return filter;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike GetFileFilter, a match does not end the search: a matching filter whose skip flag
        /// for this direction is off lets later filters, then the global ones, still decide.
        /// LocalToLocal has no branch and never skips.
        /// </summary>
        public bool SkipTransfer(String name, bool isDir, TransferDirection transferType)
        {
            foreach (var filter in FileFilters)
            {
                if(filter.Match(name, isDir))
                {
                    if (transferType == TransferDirection.LocalToServer && filter.SkipLocalToServer)
                    {
                        return true;
                    }
                    else if (transferType == TransferDirection.ServerToLocal && filter.SkipServerToLocal)
                    {
                        return true;
                    }
                    else if (transferType == TransferDirection.ServerToServer && filter.SkipServerToServer)
                    {
                        return true;
                    }
                }
            }

            if (IncludeGlobalFileFilter)
            {
                foreach (var filter in Options.Setting.FileFilters)
                {
                    if (filter.Match(name, isDir))
                    {
                        if (transferType == TransferDirection.LocalToServer && filter.SkipLocalToServer)
                        {
                            return true;
                        }
                        else if (transferType == TransferDirection.ServerToLocal && filter.SkipServerToLocal)
                        {
                            return true;
                        }
                        else if (transferType == TransferDirection.ServerToServer && filter.SkipServerToServer)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
