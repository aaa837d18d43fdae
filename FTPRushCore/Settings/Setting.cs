/*
 * Holds every user preference as one JSON-serialized object whose property initializers supply the
 * defaults; deserialization sets what the saved JSON contains and leaves the rest at those
 * defaults. Init, which each Options.Load runs, replaces null lists and null rule slots so they
 * are non-null afterwards, and on desktop platforms seeds default bookmarks. Before serialization,
 * the recent server name list is pruned against the sites held by SiteManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FTPRushCore.Models;
using FTPRushCore.ViewModels;
using Newtonsoft.Json;

namespace FTPRushCore.Settings
{
    public class Setting : BaseModel
    {
        private bool _PreserveTimeStamps;

        #region Program parameter
        /// <summary>
        /// Defaults to Rush.OSLanguage, which Options.LoadLang then uses as a file or resource
        /// name; when no such language loads, LoadLang falls back to English.
        /// </summary>
        public string Lang { get; set; } = Rush.OSLanguage;
        public List<Proxy> ProxyServers { get; set; }
        public int ProxyServerIndex { get; set; }
        #endregion

        #region Connection parameter
        public int ConnectionTimeOut { get; set; } = 300;
        public int DataConnectionTimeOut { get; set; } = 300;
        public int ConnectionRetryNum { get; set; } = 5;
        public int ConnectionDelay { get; set; } = 3;
        public bool ReconnectOnStartup { get; set; } = true;
        public string CloudServerAddress { get; set; } = string.Empty;
        #endregion

        #region Transfer parameter
        public int TransferMaxNum { get; set; } = 2;
        public int ServerToLocalSpeedLimit { get; set; }
        public int LocalToServerSpeedLimit { get; set; }
        public int ServerToServerSpeedLimit { get; set; }
        public int DefaultTransferBuffer { get; set; } = 100;
        public int MaxTransferBuffer { get; set; } = 1000;
        public int MinimumTransferBuffer { get; set; } = 1;
        #endregion

        #region Quick connect parameter
        public List<string> LastConnectServerNameList { get; set; }
        public ServerProtocol LastQuickConnectProtocol { get; set; } = ServerProtocol.FTP;
        public int LastQuickConnectProxyServerIndex { get; set; }
        #endregion

        #region Window parameter
        public bool FirstIsLocal { get; set; }
        public bool SecondIsLocal { get; set; } = true;
        public bool FirstActive { get; set; } = true;
        #endregion

        #region FTP parameter
        public bool ByPassLocalAddress { get; set; } = true;
        public int FTPListCommand { get; set; }
        public int FTPCharset { get; set; }
        public int FTPListParser { get; set; }
        public int FTPDataTransferMode { get; set; } = 1;
        public bool DirectFXP { get; set; }
        public bool SSLOnFXP { get; set; }
        public bool SSLOnData { get; set; } = true;
        public bool ProxyOnData { get; set; } = true;
        public bool UseListCache { get; set; } = true;

        #endregion

        #region Technical parameter
        public SizeType SizeType { get; set; } = SizeType.Binary;
        #endregion

        #region Log parameter
        public bool ShowDetailLog { get; set; }
        public bool ShowTimeLog { get; set; }
        public bool LogToFile { get; set; }
        public bool LimitLogFile { get; set; }
        public long LimitLogFileSize { get; set; } = 1;
        /// <summary>
        /// Evaluated whenever a Setting is constructed, including by deserialization, so the
        /// default path points into the settings folder of the machine it runs on.
        /// </summary>
        public string LogFileName { get; set; } = Rush.FileHelper.GetSettingFolder() + "log.log";
        #endregion

        #region Filter parameter
        public List<RushFileFilter> FileFilters { get; set; }
        #endregion

        #region other data
        public List<BookMark> BookMarks { get; set; }
        public string DefaultFirstLocalFolder { get; set; } = Rush.FileHelper.GetDefaultStartFolder();
        public string DefaultSecondLocalFolder { get; set; } = Rush.FileHelper.GetDefaultStartFolder();
        public string DefaultFirstServerName { get; set; } = string.Empty;
        public string DefaultFirstServerFolder { get; set; } = string.Empty;
        public string DefaultSecondServerName { get; set; } = string.Empty;
        public string DefaultSecondServerFolder { get; set; } = string.Empty;
        #endregion

        #region SFTP
        public List<SFTPKeyFile> SFTPKeyFiles { get; set; }
        #endregion

        /// <summary>
        /// Always three slots; Init puts a fresh TargetExistRule into any slot that is null.
        /// </summary>
        public TargetExistRule[] TargetExistRules { get; set; } = new TargetExistRule[3];


        public bool PreserveTimeStamps
        {
            get { return this._PreserveTimeStamps; }
            // The only property here whose setter goes through BaseModel.SetProperty instead of
            // being an auto-property.
            set { this.SetProperty(ref _PreserveTimeStamps, value); }
        }

        public string BookMarkPrefix { get; set; } = "~";



        //Desktop
        public bool CheckUpdateStartup { get; set; } = true;

        public SortType FirstSortType { get; set; } = new SortType() { sortBy = SortBy.ByName, sortOder = SortOrder.Ascending };
        public SortType SecondSortType { get; set; } = new SortType() { sortBy = SortBy.ByName, sortOder = SortOrder.Ascending };

        public ActionType DefaultActionType { get; set; }

        /// <summary>
        /// Acts only on null values, so calling it again keeps every list and rule that is already
        /// set.
        /// </summary>
        public void Init()
        {
            if (TargetExistRules[0] == null)
            {
                TargetExistRules[0] = new TargetExistRule();
            }
            if (TargetExistRules[1] == null)
            {
                TargetExistRules[1] = new TargetExistRule();
            }
            if (TargetExistRules[2] == null)
            {
                TargetExistRules[2] = new TargetExistRule();
            }

            // Bookmarks are seeded only when the list is null, meaning absent from the saved JSON
            // or a fresh object. A saved empty list stays empty, and iOS and Android start with an
            // empty list.
            if (BookMarks == null)
            {
                BookMarks = new List<BookMark>();
                if (Rush.DeviceOS != DeviceOS.iOS && Rush.DeviceOS != DeviceOS.Android)
                {
                    BookMarks.Add(new BookMark()
                    {
                        Name = "Desktop",
                        Path = Rush.FormatDir(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory))
                    });
                    BookMarks.Add(new BookMark()
                    {
                        Name = "Documents",
                        Path = Rush.FormatDir(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments))
                    });
                    BookMarks.Add(new BookMark()
                    {
                        Name = "User",
                        Path = Rush.FormatDir(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
                    });
                }
            }

            if (ProxyServers == null)
            {
                ProxyServers = new List<Proxy>();
            }

            if (FileFilters == null)
            {
                FileFilters = new List<RushFileFilter>();
            }

            if (SFTPKeyFiles == null)
            {
                SFTPKeyFiles = new List<SFTPKeyFile>();
            }

            if (LastConnectServerNameList == null)
            {
                LastConnectServerNameList = new List<string>();
            }
        }

        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            // Iterates a ToList copy because names are removed from the list inside the loop.
            // Names whose full site path no longer resolves in SiteManager.SiteSetting, such as a
            // deleted site, are removed from the list itself before it is written. Referencing
            // SiteManager runs its static constructor first if it has not run yet, which loads the
            // sites.
            foreach (string name in this.LastConnectServerNameList.ToList())
            {
                if (SiteManager.SiteSetting.GetSiteByFullName(name) == null)
                {
                    this.LastConnectServerNameList.Remove(name);
                }
            }
        }
    }
}
