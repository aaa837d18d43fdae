/*
 * Points the core's global hooks at this test host when the assembly loads, before any test code
 * runs. A module initializer selects Android, gives Rush.FileHelper a PhoneStorage under a fresh
 * temporary data folder and makes the single TestPhone instance the GUI helper. Password and
 * file-exists prompts count each call and return whatever answers the tests set beforehand.
 * Settings are plain files in the setting folder, and GUI calls the tests never reach throw
 * NotSupportedException. The assembly attribute runs the tests one at a time because they share
 * this state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushMobile.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FTPRushCore.Tests
{
    /// <summary>
    /// The phone (the host program's stand-in: its folders under a temporary data folder, its browser) and a GUI
    /// that answers from the test. Set before anything touches Options, as the program that starts the app does.
    /// </summary>
    public class TestPhone : IGuiHelper
    {
        public static readonly TestPhone Instance = new TestPhone();
        /// <summary>
        /// A new GUID for each run keeps runs apart; the folder is deleted recursively when the
        /// process exits.
        /// </summary>
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "ftprush-core-tests-" + Guid.NewGuid().ToString("N")) + "/";
        public readonly StringWriter PhoneOutput = new StringWriter();
        /// <summary>
        /// Null user and password until a test sets an answer.
        /// </summary>
        public Tuple<string, string> PassWordAnswer = Tuple.Create<string, string>(null, null);
        public int PassWordAsked;
        /// <summary>
        /// Skip by default, so a prompt no test prepared for leaves the target untouched.
        /// </summary>
        public AskRet FileExistAnswer = new AskRet { TaskExist = TargetExist.Skip };
        public int FileExistAsked;

        /// <summary>
        /// How often the phone's browser was opened (for a sign-in)
        /// </summary>
        public int UrlsOpened => PhoneOutput.ToString().Split("browser opens: ").Length - 1;

        [ModuleInitializer]
        internal static void Start()
        {
            // Runs when the assembly loads, so every test sees these hooks already set.
            Rush.DeviceOS = DeviceOS.Android;
            Rush.FileHelper = new PhoneStorage(Instance.DataFolder, Instance.PhoneOutput);
            Rush.GuiHelper = Instance;
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(Instance.DataFolder, true);
        }

        public void ShowMessage(string title, string msg) { }
        public Task<Tuple<string, string>> AskPassWord(Server server)
        {
            PassWordAsked++;
            return Task.FromResult(PassWordAnswer);
        }
        /// <summary>
        /// A key is a file name directly under the setting folder; a missing file returns null.
        /// </summary>
        public string LoadSetting(string key) => File.Exists(Rush.FileHelper.GetSettingFolder() + key) ? File.ReadAllText(Rush.FileHelper.GetSettingFolder() + key) : null;
        public void SaveSetting(string key, string setting) => File.WriteAllText(Rush.FileHelper.GetSettingFolder() + key, setting);
        public void ResetFileList(string dir, Server serverItem) { }
        public void RefreshFileList(Server serverItem) { }
        /// <summary>
        /// These throw NotSupportedException, so any code path that reaches one fails the test that
        /// reached it.
        /// </summary>
        public void Quit() => throw new NotSupportedException();
        public void ResizeImage(string path, float width, float height, RushFileInfo item) => throw new NotSupportedException();
        public Task ConnectServer(Server serverItem) => throw new NotSupportedException();
        public Task<string> GetNewFileName(string oldname) => throw new NotSupportedException();
        public Task<AskRet> AskFileExistAction(TransferFileInfo source, TransferFileInfo target)
        {
            // Counted before answering, so tests can tell how many files were asked about.
            FileExistAsked++;
            return Task.FromResult(FileExistAnswer);
        }
        public int ColorFromRGB(int r, int g, int b) => throw new NotSupportedException();
    }
}
