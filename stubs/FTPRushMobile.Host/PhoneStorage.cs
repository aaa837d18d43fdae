// Stand-in for the phone (the Android app project's IFileHelper, which is not in the repository): the phone's storage
// and the app's settings folder are folders under a data folder; the pickers ask on the console; opening and sharing
// print what the phone would open; the browser requests the page and follows its redirects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FTPRushCore;

namespace FTPRushMobile.Host
{
    public class PhoneStorage : IFileHelper
    {
        private readonly string _dataFolder;
        private readonly TextWriter _output;
        private CancellationTokenSource _browser;

        /// <summary>
        /// A picker waits for the next input line: paths separated by ';', an empty line cancels
        /// </summary>
        public TaskCompletionSource<List<string>> PendingPick { get; private set; }

        /// <summary>
        /// Suspend or Shutdown: the program ends
        /// </summary>
        public event Action Ended;

        public PhoneStorage(string dataFolder, TextWriter output)
        {
            _dataFolder = Rush.FormatDir(Path.GetFullPath(dataFolder));
            _output = output;
            Directory.CreateDirectory(GetRootFolder());
            Directory.CreateDirectory(GetSettingFolder());
        }

        public string GetRootFolder() => _dataFolder + "storage/";
        public string GetSettingFolder() => _dataFolder + "app/";
        public string GetDefaultStartFolder() => GetRootFolder();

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

        public void OpenFile(string filename) => _output.WriteLine("phone opens: " + filename);
        public void ShareFile(string filename) => _output.WriteLine("phone shares: " + filename);

        public Task<List<string>> PickImageAsync() => Pick("photos");
        public Task<List<string>> PickFileAsync() => Pick("files");

        private Task<List<string>> Pick(string what)
        {
            PendingPick = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
            _output.WriteLine($"pick {what}: type their paths separated by ';' (an empty line picks nothing)");
            return PendingPick.Task;
        }

        /// <summary>
        /// The user's answer to the picker
        /// </summary>
        public void AnswerPick(string line)
        {
            var pick = PendingPick;
            PendingPick = null;
            var files = line.Split(';').Select(f => f.Trim()).Where(f => f != string.Empty).ToList();
            pick.SetResult(files.Count == 0 ? null : files);
        }

        /// <summary>
        /// The browser: request the page (at the cloud stand-in when the setting names one) and follow redirects, reloading while the app that it leads back to isn't listening yet
        /// </summary>
        public void OpenUrl(string url)
        {
            _output.WriteLine("browser opens: " + url);
            var browser = _browser = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            Task.Run(async () =>
            {
                using (var client = new HttpClient())
                {
                    while (!browser.IsCancellationRequested)
                    {
                        try
                        {
                            await client.GetAsync(FTPRushCore.Protocol.AbstractWebClient.CloudUrl(url), browser.Token);
                            return;
                        }
                        catch (HttpRequestException)
                        {
                            await Task.Delay(200);
                        }
                    }
                }
            });
        }

        public void CloseUrl() => _browser?.Cancel();

        public void StartAccess(List<string> fileList)
        {
        }

        public void StopAccess(List<string> fileList)
        {
        }

        public void Suspend() => Ended?.Invoke();
        public void Shutdown() => Ended?.Invoke();

        public string GetBaseUrl() => throw new NotSupportedException();
        public bool CheckVLCPlayerInstall() => throw new NotSupportedException();
        public void OpenVLCPlayer(string url) => throw new NotSupportedException();
        public List<string> GetSharedDirs(string hostname) => throw new NotSupportedException();
        public void SaveDirBookMarks(List<object> bookMarks) => throw new NotSupportedException();
        public List<object> LoadDirBookMarks(bool init = false) => throw new NotSupportedException();
        public string ConvertBookMark(object obj) => throw new NotSupportedException();
        public void OpenLocalVideo(string file) => throw new NotSupportedException();
        public void OpenLocalAudio(string file) => throw new NotSupportedException();
        public void OpenVideo(string url) => throw new NotSupportedException();
        public void OpenAudio(string url) => throw new NotSupportedException();
    }
}
