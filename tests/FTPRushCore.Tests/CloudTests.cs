using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CloudServer;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushCore.ViewModels;
using Xunit;

namespace FTPRushCore.Tests
{
    /// <summary>
    /// DropBox, Google Drive and WingWeb through the file tabs' model and the transfer queue, against their stand-ins
    /// (stubs/CloudServer) on a free loopback port, the core pointed at it by its CloudServerAddress setting.
    /// </summary>
    public class CloudTests
    {
        static readonly string Root = TestPhone.Instance.DataFolder + "cloud/";
        static readonly StandIn Cloud = StandIn.Start(0, Root, TestServer.User, TestServer.Pass);
        // Big is more than two 5 MiB chunks: a Dropbox upload session (start, append, finish), a Google resumable upload in three
        static readonly byte[] Small = Bytes(3000), Big = Bytes(10 * 1024 * 1024 + 77777);

        static byte[] Bytes(int n)
        {
            var bytes = new byte[n];
            new Random(n).NextBytes(bytes);
            return bytes;
        }

        static Server Entry(ServerProtocol protocol)
        {
            Options.Setting.CloudServerAddress = Cloud.Address;
            Options.Setting.ConnectionRetryNum = 1;
            Options.Setting.ConnectionDelay = 0;
            if (protocol != ServerProtocol.WingWeb)
                return new Server { Protocol = protocol };
            return new Server { Protocol = protocol, Host = "127.0.0.1", Port = Cloud.Port, Username = TestServer.User, Password = TestServer.Pass };
        }

        static async Task Done(params string[] targets)
        {
            var manager = TransferManager.Instance();
            await TestServer.Until(() => targets.All(t => manager.GetSuccessfulItems().Any(i => i.TargetName == t))
                || manager.GetFailedItems().Any(i => targets.Contains(i.TargetName)), "the transfers");
            Assert.All(targets, t => Assert.Contains(manager.GetSuccessfulItems().ToArray(), i => i.TargetName == t));
        }

        /// <summary>The errors the protocols' clients logged (the queue may still hold other tests' transfers).</summary>
        static string[] Errors(LogCapture log, params ServerProtocol[] protocols)
        {
            return log.Entries.Where(e => e.LogLevel == LogLevel.Error && protocols.Any(p => e.LogType.Contains(p.ToString()))).Select(e => e.LogMsg).ToArray();
        }

        [Theory]
        [InlineData(ServerProtocol.DropBox, "/", "dropbox/")]
        [InlineData(ServerProtocol.GoogleDrive, "/My drive/", "googledrive/My Drive/")]
        [InlineData(ServerProtocol.WingWeb, "/", "wingweb/")]
        public async Task SignInBrowseEditUploadAndDownload(ServerProtocol protocol, string home, string folder)
        {
            using var log = new LogCapture();
            var phone = TestPhone.Instance;
            string job = "job-" + protocol, disk = Root + folder + job + "/";
            string up = Rush.FileHelper.GetDefaultStartFolder() + job + "-up/", down = Rush.FileHelper.GetDefaultStartFolder() + job + "-down/";
            Directory.CreateDirectory(up);
            Directory.CreateDirectory(down);
            File.WriteAllBytes(up + "small.bin", Small);
            File.WriteAllBytes(up + "big.bin", Big);
            File.WriteAllBytes(down + "big.bin", Big.Take(100000).ToArray());
            Cloud.PageSize = 2;
            var server = Entry(protocol);
            int opened = phone.UrlsOpened;

            // the whole sign-in for DropBox and Google Drive: the app's listener, the browser, the code for tokens
            var remote = new FileViewModel(false, false);
            await remote.Login(server);
            Assert.True(remote.IsConnected, log.ToString());
            Assert.Equal(protocol == ServerProtocol.WingWeb ? opened : opened + 1, phone.UrlsOpened);
            if (protocol != ServerProtocol.WingWeb)
            {
                Assert.NotEmpty(server.RefreshToken);
                Assert.Equal(TestServer.User + "@localhost", remote.Client.GetUsername());
                Assert.True(remote.Client.GetAvailableSpace().Item2 > 0);
            }

            await remote.ChangeDir(home);
            await remote.CreateDirectory(job);
            await remote.ChangeDir(job);
            await remote.CreateDirectory("sub");
            await remote.CreateDirectory("other");
            if (protocol == ServerProtocol.GoogleDrive)
            {
                // transfer workers making one target folder at once and checking for it meanwhile: each goes on once it is made
                string same = remote.CurrentDir + "other/same/";
                await Task.WhenAll(remote.Client.CreateDirectory(same), remote.Client.DirectoryExist(same), remote.Client.CreateDirectory(same),
                    remote.Client.CreateDirectory(same)).WaitAsync(TimeSpan.FromSeconds(30));
                Assert.True(Directory.Exists(disk + "other/same"));
            }
            await remote.RenameDir("sub", "sub2");
            await remote.ChangeDir("..");
            Assert.Equal(home, remote.CurrentDir);
            Assert.Contains(remote.Items, i => i.Name == job && i.Dir);
            await remote.ChangeDir(job);
            Assert.Equal(new[] { "other", "sub2" }, Directory.GetDirectories(disk).Select(Path.GetFileName).OrderBy(n => n));

            // the transfers log in again with the saved refresh token
            var phoneTab = new FileViewModel(true, true);
            await phoneTab.Login(Server.Local);
            await phoneTab.ChangeDir(up);
            phoneTab.TransferFile("small.bin", remote);
            phoneTab.TransferFile("big.bin", remote);
            await Done(remote.CurrentDir + "small.bin", remote.CurrentDir + "big.bin");
            Assert.Equal(Small, File.ReadAllBytes(disk + "small.bin"));
            Assert.Equal(Big, File.ReadAllBytes(disk + "big.bin"));

            // back to the phone; big.bin resumes after the part already there (Range)
            await remote.Refresh();
            Assert.Equal(new[] { "big.bin", "other", "small.bin", "sub2" }, remote.Items.Select(i => i.Name).Where(n => n != "..").OrderBy(n => n));
            await phoneTab.ChangeDir(down);
            TransferManager.Instance().ServerToLocalAction = TargetExist.Resume;
            try
            {
                remote.TransferFile("small.bin", phoneTab);
                remote.TransferFile("big.bin", phoneTab);
                await Done(down + "small.bin", down + "big.bin");
            }
            finally
            {
                TransferManager.Instance().ServerToLocalAction = TargetExist.Setting;
            }
            Assert.Equal(Small, File.ReadAllBytes(down + "small.bin"));
            Assert.Equal(Big, File.ReadAllBytes(down + "big.bin"));

            await remote.RenameFile("small.bin", "small2.bin");
            Assert.Equal(Small, File.ReadAllBytes(disk + "small2.bin"));
            await remote.DeleteFile("small2.bin");
            await remote.DeleteDir("sub2");
            await remote.Refresh();
            string[] left = { "big.bin", "other" };
            Assert.Equal(left, Directory.GetFileSystemEntries(disk).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(left, remote.Items.Select(i => i.Name).Where(n => n != "..").OrderBy(n => n));
            Assert.Empty(Errors(log, protocol));
            await remote.Close();
            await phoneTab.Close();
        }

        [Fact]
        public async Task ExpiredTokenSignsInAgainAndAWrongWingPasswordIsRefused()
        {
            using var log = new LogCapture();
            var phone = TestPhone.Instance;
            foreach (var (protocol, home, folder) in new[] { (ServerProtocol.DropBox, "/", "dropbox/"), (ServerProtocol.GoogleDrive, "/My drive/", "googledrive/My Drive/") })
            {
                string mark = "expiry-" + protocol;
                Directory.CreateDirectory(Root + folder + mark);
                var server = Entry(protocol);
                var remote = new FileViewModel(false, false);
                await remote.Login(server);
                await remote.ChangeDir(home);
                int opened = phone.UrlsOpened;
                // the API answers 401: with the refresh token saved a new access token comes from it, without it the browser signs in again
                foreach (bool saved in new[] { true, false })
                {
                    server.SaveToken = saved;
                    Cloud.ExpireTokens();
                    await remote.Refresh();
                    Assert.Contains(remote.Items, i => i.Name == mark);
                }
                Assert.Equal(opened + 1, phone.UrlsOpened);
                await remote.Close();
            }
            Assert.Empty(Errors(log, ServerProtocol.DropBox, ServerProtocol.GoogleDrive));

            var wing = Entry(ServerProtocol.WingWeb);
            wing.Password = "wrong";
            var tab = new FileViewModel(false, false);
            await tab.Login(wing);
            Assert.False(tab.IsConnected);
            Assert.Contains(Errors(log, ServerProtocol.WingWeb), e => e.EndsWith(Options.Lang[L.INVALID_USER_PASS]));
        }
    }
}
