using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FTPRushCore.Tests;
using FTPRushMobile.Host;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FTPRushMobile.Tests
{
    /// <summary>
    /// The app, started once by the host's start code, and a user typing the host's commands
    /// </summary>
    public static class PhoneUser
    {
        /// <summary>
        /// A fresh folder per run, so app data from earlier runs never leaks in; the trailing '/'
        /// lets callers append names directly.
        /// </summary>
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "ftprush-app-tests-" + Guid.NewGuid().ToString("N")) + "/";
        public static readonly PhoneOutput Output = new PhoneOutput();
        /// <summary>
        /// The app starts once, on the first command, and all tests then share that one app and its
        /// data folder.
        /// </summary>
        private static readonly Lazy<Commands> _commands = new Lazy<Commands>(() =>
        {
            Program.Start(DataFolder, Output);
            // The whole data folder, storage included, is removed only when the test process
            // exits.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(DataFolder, true);
            return new Commands(Output);
        });

        private static readonly Lazy<TestServer> _ftp = new Lazy<TestServer>(() =>
        {
            // Blocks on the start, since a Lazy factory cannot await.
            var server = TestServer.Start("FTP").GetAwaiter().GetResult();
            // A known file at home, so a listing of the server's root can be checked for it.
            File.WriteAllText(server.Folder + "welcome.txt", "welcome");
            return server;
        });

        public static App App => Program.App;
        public static string Storage => DataFolder + "storage/";

        /// <summary>
        /// An FTP server on this machine for the remote jobs (the core tests' TestServer), welcome.txt at home
        /// </summary>
        public static int FtpPort => _ftp.Value.Entry.Port;
        public static string FtpFolder => _ftp.Value.Folder;

        /// <summary>
        /// The folder name under root (made if missing), ending in '/'
        /// </summary>
        public static string Folder(string root, string name)
        {
            Directory.CreateDirectory(root + name);
            return root + name + "/";
        }

        /// <summary>
        /// The local tab at the folder name of the phone's storage, listed afresh
        /// </summary>
        public static string OpenLocal(string name)
        {
            return Do("tab 2", "tap buttonMore", "tap Home Directory", "tap buttonMore", "tap Refresh", "tap " + name);
        }

        /// <summary>
        /// A server entry for the test FTP server, added on the servers tab
        /// </summary>
        public static void AddFtpServer(string name, string loginType = "Normal")
        {
            Home();
            Do("tap buttonAdd", "set entryName " + name, "set entryHost 127.0.0.1", "set entryPort " + FtpPort, "set entryUser " + TestServer.User, "set entryPass " + TestServer.Pass,
                "set pickLoginType " + loginType, "tap ButtonOK");
        }

        /// <summary>
        /// Types the commands; returns the screen printed after the last one
        /// </summary>
        public static string Do(params string[] lines)
        {
            var commands = _commands.Value;
            foreach (string line in lines)
            {
                // Cleared before each command, so both the error check and the returned screen
                // cover that command alone.
                Output.GetStringBuilder().Clear();
                commands.Execute(line);
                // Any "error:" fails the test at the command that printed it, not at a later
                // assert.
                Assert.DoesNotContain("error:", Output.ToString());
            }
            return Output.ToString();
        }

        /// <summary>
        /// The screen the host shows now
        /// </summary>
        public static string Screen()
        {
            // Makes sure the app is started before its screen is read.
            _ = _commands.Value;
            // ToList inside the Invoke, so the screen is enumerated on the UI thread too.
            return string.Join("\n", UiThread.Invoke(() => Commands.Screen().ToList()));
        }

        /// <summary>
        /// The number of the list row that shows the text
        /// </summary>
        public static int Row(string text)
        {
            string screen = Screen();
            // Rows print as "[n] cell | cell"; the text must equal a whole cell, so "f1.txt" does
            // not match "f1.txt.bak".
            var row = screen.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("[") && l.Substring(l.IndexOf(']') + 2).Split(" | ").Contains(text));
            Assert.True(row != null, "no row " + text + " in\n" + screen);
            return int.Parse(row.Substring(1, row.IndexOf(']') - 1));
        }

        /// <summary>
        /// The app started again as another program on the same phone: what it shows after the commands
        /// </summary>
        public static string Restart(params string[] lines)
        {
            // Same data folder as the running app, so what the app saved is what this second
            // program reads.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(Program).Assembly.Location);
            start.ArgumentList.Add("--data");
            start.ArgumentList.Add(DataFolder);
            using var process = Process.Start(start);
            // "quit" ends the program, so ReadToEnd returns once its output closes.
            foreach (string line in lines.Append("quit"))
                process.StandardInput.WriteLine(line);
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            return output;
        }

        /// <summary>
        /// Back to the servers tab with no popup
        /// </summary>
        public static void Home()
        {
            _ = _commands.Value;
            // Closes pages and popups one at a time until the tabs are on top again.
            while (Phone.TopScreen is not TabbedPage)
                Phone.PressBack();
            Do("tab 0");
        }
    }

    /// <summary>
    /// What the host prints; what the phone did (opened, shared, played) is also kept apart, as it happens between screens
    /// </summary>
    public class PhoneOutput : StringWriter
    {
        public readonly List<string> PhoneDid = new List<string>();

        public override void WriteLine(string value)
        {
            // Phone actions can be written from another thread between screens, hence the lock;
            // they still go to the screen text too.
            if (value.StartsWith("phone "))
                lock (PhoneDid)
                    PhoneDid.Add(value);
            base.WriteLine(value);
        }
    }
}
