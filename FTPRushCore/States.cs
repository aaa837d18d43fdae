/*
 * Declares platform, logging and product enums and three interfaces the core calls to reach the
 * host app. IGuiHelper covers messages, prompts, settings storage and file list refreshes.
 * IMainWindowHelper covers the two panes and the tabs. IFileHelper covers local files, media
 * playback, bookmarks, sharing, URLs and power actions.
 */
using System;
using System.Collections.Generic;
using FTPRushCore.ViewModels;
using FTPRushCore.Models;
using System.Threading.Tasks;

namespace FTPRushCore
{
    public enum DeviceOS
    {
        Windows,
        Mac,
        Linux,
        Android,
        iOS,
    }

    public enum LogLevel
    {
        Status,
        Command,
        Response,
        Error,
        Console,
    }

    public enum LogFrom
    {
        First,
        Second,
        Transfer,
        System,
        Script
    }

    public enum ProgramType
    {
        FTPRush,
        WingDrive,
    }

    /// <summary>
    /// DirectoryCache calls ResetFileList with a directory and server after each change it makes to
    /// that directory's cached listing. Members that wait on the user return Task, such as the
    /// password prompt, which yields a pair of strings, and the file-exists choice.
    /// </summary>
    public interface IGuiHelper
    {
        void ShowMessage(string title, string msg);

        void Quit();

        void ResetFileList(string dir, Server serverItem);

        void RefreshFileList(Server serverItem);

        void ResizeImage(string path, float width, float height, RushFileInfo item);

        /// <summary>
        /// connect a server
        /// </summary>
        Task ConnectServer(Server serverItem);

        Task<string> GetNewFileName(string oldname);

        Task<Tuple<string, string>> AskPassWord(Server server);

        Task<AskRet> AskFileExistAction(TransferFileInfo source, TransferFileInfo target);

        int ColorFromRGB(int r, int g, int b);

        string LoadSetting(string key);

        void SaveSetting(string key, string setting);
    }

    /// <summary>
    /// Panes are addressed as first and second, each with a remote variant; tabs are addressed by
    /// integer index, with GetTabCount giving how many there are.
    /// </summary>
    public interface IMainWindowHelper
    {
        FileViewModel GetActiveFirstViewModel();

        FileViewModel GetActiveSecondViewModel();

        FileViewModel GetActiveFirstRemoteViewModel();

        FileViewModel GetActiveSecondRemoteViewModel();

        void FirstSwitchToLocal();

        void FirstSwitchToServer();

        void SecondSwitchToLocal();

        void SecondSwitchToServer();

        void CloseTab(int index);

        void SwitchTab(int index);

        int GetActiveTabIndex();

        int GetTabCount();

        void NewTab();

        void ResetQueueState();

        void UpdateOption();

        void SetSelectedRow(int row);
    }

    /// <summary>
    /// DeleteFile and DeleteDirectory default permanent to false, LoadDirBookMarks defaults init to
    /// false, and bookmarks are passed as plain objects.
    /// </summary>
    public interface IFileHelper
    {
        string GetRootFolder();

        string GetSettingFolder();

        string GetDefaultStartFolder();

        void OpenLocalVideo(string file);

        void OpenLocalAudio(string file);

        void OpenVideo(string url);

        void OpenAudio(string url);

        void SaveDirBookMarks(List<object> bookMarks);

        List<object> LoadDirBookMarks(bool init = false);

        string ConvertBookMark(object obj);

        bool RenameFile(string oldname, string newname);

        void ShareFile(string filename);

        void OpenFile(string filename);

        string GetBaseUrl();

        bool CheckVLCPlayerInstall();

        void OpenVLCPlayer(string url);

        void DeleteFile(string filename, bool permanent = false);

        void DeleteDirectory(string dirname, bool permanent = false);

        Task<List<string>> PickImageAsync();

        Task<List<string>> PickFileAsync();

        void OpenUrl(string url);

        void CloseUrl();

        List<string> GetSharedDirs(string hostname);

        void Suspend();

        void Shutdown();

        void StartAccess(List<string> fileList);

        void StopAccess(List<string> fileList);
    }
}
