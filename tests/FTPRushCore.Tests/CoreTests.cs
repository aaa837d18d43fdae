using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.ViewModels;
using Xunit;

namespace FTPRushCore.Tests
{
    public class CoreTests
    {
        static string NewFolder(string name)
        {
            string dir = Rush.FileHelper.GetDefaultStartFolder() + name + "/";
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void PathHelpersFollowTheRemotePathRules()
        {
            Assert.Equal("/a/c/", Rush.FormatDir("/a/./b/../c"));
            Assert.Equal("/a/b/", Rush.FormatDir("\\a\\b"));
            Assert.Equal("/", Rush.FormatDir("/.."));
            Assert.Equal("/a/b.txt", Rush.FormatFile("/a//x/../b.txt/"));

            Assert.Equal("/a/b/", Rush.GetPathPrefix("/a/b/c"));
            Assert.Equal("/a/", Rush.GetPathPrefix("/a/b/"));
            Assert.Equal("", Rush.GetPathPrefix(Rush.GetPathPrefix("/a")));

            Assert.Equal("b", Rush.GetPathLastPart("/a/b/"));
            Assert.Equal("c.txt", Rush.GetPathLastPart("/a/b/c.txt"));
            Assert.Equal("json", Rush.GetExtName("core_setting.json"));
            Assert.Equal("core_setting", Rush.GetNameWithoutExt("/x/core_setting.json"));

            string local = "/data//x/../file.txt";
            Assert.True(Rush.VerifyLocalPath(ref local));
            Assert.Equal("/data/file.txt", local);
            string relative = "file.txt";
            Assert.False(Rush.VerifyLocalPath(ref relative));
            string share = "\\\\server\\share\\file.txt";
            Assert.True(Rush.VerifyLocalPath(ref share));
            Assert.Equal("//server/share/file.txt", share);
        }

        [Fact]
        public void ParseServerReadsAServerUrl()
        {
            var server = Rush.ParseServer("ftpes://bob:secret@files.example.org:2121/");
            Assert.Equal(ServerProtocol.FTP, server.Protocol);
            Assert.Equal(FTPEnryptMode.Explicit, server.FTPEnryptMode);
            Assert.Equal(("files.example.org", 2121, "bob", "secret"), (server.Host, server.Port, server.Username, server.Password));

            Assert.Equal(-1, Rush.ParseServer("sftp://host").Port);
            Assert.Equal(ServerProtocol.None, Rush.ParseServer("files.example.org").Protocol);
        }

        [Fact]
        public async Task AskPassWordRemembersOnlyAnAnswer()
        {
            var phone = TestPhone.Instance;
            var server = new Server { Host = "h", LoginType = LoginType.Ask };
            phone.PassWordAsked = 0;

            phone.PassWordAnswer = Tuple.Create<string, string>(null, null);
            Assert.Null((await Rush.AskPassWord(server)).Item2);

            phone.PassWordAnswer = Tuple.Create("bob", "secret");
            Assert.Equal("secret", (await Rush.AskPassWord(server)).Item2);
            Assert.Equal(("bob", "secret"), ((await Rush.AskPassWord(server)).Item1, (await Rush.AskPassWord(server)).Item2));
            Assert.Equal(2, phone.PassWordAsked);

            var once = new Server { Host = "h", RememberAskPass = false };
            await Rush.AskPassWord(once);
            await Rush.AskPassWord(once);
            Assert.Equal(4, phone.PassWordAsked);
        }

        [Fact]
        public void LogTagsTransferEntriesAndAppendsToTheLogFile()
        {
            var log = new LogCapture();
            string logFile = Rush.FileHelper.GetSettingFolder() + "test.log";
            try
            {
                Options.Setting.LogToFile = true;
                Options.Setting.LogFileName = logFile;
                Rush.Log(LogFrom.Transfer, "item", LogLevel.Error, "transfer failed");
                Rush.Log(LogFrom.System, LogLevel.Error, "system failed");
            }
            finally
            {
                Options.Setting.LogToFile = false;
                log.Dispose();
            }

            var seen = log.Entries.ToArray();
            Assert.StartsWith("[T]", seen[0].LogType);
            Assert.False(seen[1].LogType.StartsWith("[T]"));
            Assert.Equal(LogLevel.Error, seen[1].LogLevel);
            Assert.Equal(new[] { "transfer failed", "system failed" }, File.ReadAllLines(logFile));
        }

        [Fact]
        public void ScriptApiWorksThroughTheCore()
        {
            var server = new Server { Name = "scripted", Host = "ftp.example.org", Username = "u", RefreshToken = "token", SaveToken = true };
            Scripts.Site.Add("scripted", server);
            Assert.Equal("ftp.example.org", Scripts.Site.GetServer("scripted").Host);
            // a token no longer saved is gone from the next export
            string sitesFile = Rush.FileHelper.GetSettingFolder() + "script_sites.json";
            Scripts.Site.Export(sitesFile);
            server.SaveToken = false;
            Scripts.Site.Export(sitesFile);
            Scripts.Site.Import(sitesFile);
            Assert.Equal(string.Empty, Scripts.Site.GetServer("scripted").Base64Token);
            // a sites file that can't be read keeps the sites
            Scripts.Site.Import(sitesFile + ".missing");
            Assert.NotNull(Scripts.Site.GetServer("scripted"));
            Scripts.Site.Remove("scripted");
            Assert.Null(Scripts.Site.GetSite("scripted"));

            string settingFile = Rush.FileHelper.GetSettingFolder() + "script_setting.json";
            Scripts.Option.Setting.TransferMaxNum = 5;
            Scripts.Option.Setting.SFTPKeyFiles.Add(new SFTPKeyFile { Path = "/key", Password = "secret" });
            Scripts.Option.Save(settingFile);
            Scripts.Option.Setting.SFTPKeyFiles[0].Password = string.Empty;
            Scripts.Option.Save(settingFile);
            Scripts.Option.Setting.TransferMaxNum = 2;
            Scripts.Option.Load(settingFile);
            Assert.Equal(5, Scripts.Option.Setting.TransferMaxNum);
            // a cleared key passphrase stays cleared
            Assert.Equal(string.Empty, Scripts.Option.Setting.SFTPKeyFiles.Single().Password ?? string.Empty);
            Scripts.Option.Setting.SFTPKeyFiles.Clear();

            // a script: its "//" comments go but not a "//" in a string; a class on the last line after other code
            var pieces = new List<string>();
            var run = Task.Run(() => Scripts.Sys.Run(p => { pieces.Add(p); return true; }, "using System; // the using\nLog.Status(\"ftp://host/dir\"); // said\nint n = 1; class C { }", new List<string>()));
            Assert.True(run.Wait(TimeSpan.FromSeconds(10)), "the script runner hangs");
            Assert.Equal(new[] { "using System;", "class C { }", "Log.Status(\"ftp://host/dir\"); \nint n = 1;" }, pieces.Select(p => p.Trim()));

            using (var log = new LogCapture())
            {
                Scripts.Log.Status("hello {0}", "script");
                Assert.Contains("hello script", log.Entries.Select(e => e.LogMsg));
            }

            string file = NewFolder("script") + "queued.txt";
            File.WriteAllText(file, "q");
            Scripts.Transfer.QueueFile(Server.Local, Server.Local, file, "/target/");
            var item = Scripts.Transfer.GetItems().Last();
            Assert.Equal(("/target/queued.txt", TransferState.Queue), (item.TargetName, item.TransferState));
            Scripts.Transfer.Remove(item);
        }
    }
}
