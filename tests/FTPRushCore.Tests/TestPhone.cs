using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Protocol;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FTPRushCore.Tests
{
    /// <summary>
    /// The phone's folders under a temporary data folder, and a GUI that answers from the test.
    /// Set before anything touches Options, as the program that starts the app does.
    /// </summary>
    public class TestPhone : IFileHelper, IGuiHelper
    {
        public static readonly TestPhone Instance = new TestPhone();
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "ftprush-core-tests-" + Guid.NewGuid().ToString("N")) + "/";
        public readonly List<string> Messages = new List<string>();
        public Tuple<string, string> PassWordAnswer = Tuple.Create<string, string>(null, null);
        public int PassWordAsked;
        public int UrlsOpened;
        static readonly HttpClient Browser = new HttpClient();
        public AskRet FileExistAnswer = new AskRet { TaskExist = TargetExist.Skip };
        public int FileExistAsked;

        [ModuleInitializer]
        internal static void Start()
        {
            Rush.DeviceOS = DeviceOS.Android;
            Rush.FileHelper = Instance;
            Rush.GuiHelper = Instance;
            Directory.CreateDirectory(Instance.GetSettingFolder());
            Directory.CreateDirectory(Instance.GetDefaultStartFolder());
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(Instance.DataFolder, true);
        }

        public string GetRootFolder() => DataFolder;
        public string GetSettingFolder() => DataFolder + "setting/";
        public string GetDefaultStartFolder() => DataFolder + "storage/";
        public void DeleteFile(string filename, bool permanent = false) => File.Delete(filename);
        public void DeleteDirectory(string dirname, bool permanent = false) => Directory.Delete(dirname, true);

        public bool RenameFile(string oldname, string newname)
        {
            if (Directory.Exists(oldname))
                Directory.Move(oldname, newname);
            else
                File.Move(oldname, newname);
            return true;
        }

        public void ShowMessage(string title, string msg) => Messages.Add(msg);
        public Task<Tuple<string, string>> AskPassWord(Server server)
        {
            PassWordAsked++;
            return Task.FromResult(PassWordAnswer);
        }
        public string LoadSetting(string key) => File.Exists(GetSettingFolder() + key) ? File.ReadAllText(GetSettingFolder() + key) : null;
        public void SaveSetting(string key, string setting) => File.WriteAllText(GetSettingFolder() + key, setting);
        public void ResetFileList(string dir, Server serverItem) { }
        public void RefreshFileList(Server serverItem) { }

        public void OpenLocalVideo(string file) => throw new NotSupportedException();
        public void OpenLocalAudio(string file) => throw new NotSupportedException();
        public void OpenVideo(string url) => throw new NotSupportedException();
        public void OpenAudio(string url) => throw new NotSupportedException();
        public void SaveDirBookMarks(List<object> bookMarks) => throw new NotSupportedException();
        public List<object> LoadDirBookMarks(bool init = false) => throw new NotSupportedException();
        public string ConvertBookMark(object obj) => throw new NotSupportedException();
        public void ShareFile(string filename) => throw new NotSupportedException();
        public void OpenFile(string filename) => throw new NotSupportedException();
        public string GetBaseUrl() => throw new NotSupportedException();
        public bool CheckVLCPlayerInstall() => throw new NotSupportedException();
        public void OpenVLCPlayer(string url) => throw new NotSupportedException();
        public Task<List<string>> PickImageAsync() => throw new NotSupportedException();
        public Task<List<string>> PickFileAsync() => throw new NotSupportedException();
        public void CloseUrl() { }

        /// <summary>
        /// The phone's browser: opens the page (at the cloud stand-in when the setting names one, as the core's requests go)
        /// and follows its redirects back to the app's sign-in listener, reloading while that listener is not up yet.
        /// </summary>
        public void OpenUrl(string url)
        {
            UrlsOpened++;
            Task.Run(async () =>
            {
                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        (await Browser.GetAsync(AbstractWebClient.CloudUrl(url))).Dispose();
                        return;
                    }
                    catch (HttpRequestException)
                    {
                        await Task.Delay(100);
                    }
                }
            });
        }
        public List<string> GetSharedDirs(string hostname) => throw new NotSupportedException();
        public void Suspend() => throw new NotSupportedException();
        public void Shutdown() => throw new NotSupportedException();
        public void StartAccess(List<string> fileList) => throw new NotSupportedException();
        public void StopAccess(List<string> fileList) => throw new NotSupportedException();
        public void Quit() => throw new NotSupportedException();
        public void ResizeImage(string path, float width, float height, RushFileInfo item) => throw new NotSupportedException();
        public Task ConnectServer(Server serverItem) => throw new NotSupportedException();
        public Task<string> GetNewFileName(string oldname) => throw new NotSupportedException();
        public Task<AskRet> AskFileExistAction(TransferFileInfo source, TransferFileInfo target)
        {
            FileExistAsked++;
            return Task.FromResult(FileExistAnswer);
        }
        public int ColorFromRGB(int r, int g, int b) => throw new NotSupportedException();
    }
}
