/*
 * Runs the core's browsing, editing and transfer jobs against live loopback servers of each
 * protocol, driving file tabs (FileViewModel) the way a user would and copying through the shared
 * TransferManager queue. Each test starts a TestServer and a LogCapture, then logs tabs in with
 * Tab or PhoneTab. It queues copies with TransferFile and TraverseDir, waits for them with Drained
 * and compares the folders on disk with AssertSameTree. Options settings and the TestPhone answers
 * are static and shared by all tests, so a test that changes one sets it back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushCore.ViewModels;
using Xunit;

namespace FTPRushCore.Tests
{
    /// <summary>The jobs against real servers on 127.0.0.1, through the file tabs' model and the transfer queue.</summary>
    public class ServerTests
    {
        /// <summary>
        /// A fixed seed gives Big and Small the same bytes on every run, so a failing comparison
        /// repeats.
        /// </summary>
        static readonly Random Rand = new Random(5);
        /// <summary>
        /// Static initializers run in text order, so Rand exists before Bytes uses it. Big and
        /// Small are the payloads that transfers are compared against byte for byte, and every test
        /// only reads them.
        /// </summary>
        static readonly byte[] Big = Bytes(300001), Small = Bytes(4097);

        static byte[] Bytes(int n)
        {
            var b = new byte[n];
            Rand.NextBytes(b);
            return b;
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so these global connection settings are set
        /// again before every test: short timeouts, three retries and no delay.
        /// </summary>
        public ServerTests()
        {
            Options.Setting.ConnectionTimeOut = 20;
            Options.Setting.DataConnectionTimeOut = 20;
            Options.Setting.ConnectionRetryNum = 3;
            Options.Setting.ConnectionDelay = 0;
        }

        /// <summary>
        /// Makes a new folder under the phone's default start folder with an 8-character random
        /// suffix, e.g. up-3f2a9c1b/. Separate calls don't share a folder, and the trailing slash
        /// lets callers append names directly.
        /// </summary>
        static string PhoneFolder(string name)
        {
            string dir = Rush.FileHelper.GetDefaultStartFolder() + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "/";
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A file tab logged in to the server (the phone's storage for Local), at its home.</summary>
        static async Task<FileViewModel> Tab(TestServer server)
        {
            // A Local server is a subfolder of the phone's storage, so after login the tab is
            // moved into it, which makes CurrentDir equal Home.
            var tab = new FileViewModel(server.Kind == "Local", false);
            await tab.Login(server.Entry);
            if (server.Kind == "Local")
                await tab.ChangeDir(server.Folder);
            return tab;
        }

        static async Task<FileViewModel> PhoneTab(string folder)
        {
            // The phone side of a transfer: logged in to Server.Local and moved to the given
            // folder, so it can be the source or target opposite a remote tab.
            var tab = new FileViewModel(true, true);
            await tab.Login(Server.Local);
            await tab.ChangeDir(folder);
            return tab;
        }

        /// <summary>
        /// Builds the layout that AssertSameTree compares: file.bin at the top, and under dir/ a
        /// text file, a binary in sub/ and an empty leaf folder, so a directory copy must also
        /// recreate empty folders.
        /// </summary>
        static void MakeTree(string folder)
        {
            File.WriteAllBytes(folder + "file.bin", Big);
            Directory.CreateDirectory(folder + "dir/sub/empty");
            File.WriteAllText(folder + "dir/a.txt", "a");
            File.WriteAllBytes(folder + "dir/sub/b.bin", Small);
        }

        /// <summary>file.bin and dir/ (recursively, empty dirs too) are the same under both folders, byte for byte.</summary>
        static void AssertSameTree(string expected, string actual)
        {
            // Lists everything under root/dir recursively as paths relative to root, adds file.bin
            // and sorts ordinally so both lists match entry by entry whatever the enumeration
            // order. For example, root/dir/sub/b.bin becomes dir/sub/b.bin, because root ends in a
            // slash.
            string[] Entries(string root) => Directory.GetFileSystemEntries(root + "dir", "*", SearchOption.AllDirectories)
                .Select(p => p.Substring(root.Length)).Append("file.bin").OrderBy(p => p, StringComparer.Ordinal).ToArray();
            Assert.Equal(Entries(expected), Entries(actual));
            // Only files are read back, since directories are already matched by name above; the
            // file name is the assertion message, so a mismatch names its file.
            foreach (string name in Entries(expected).Where(n => File.Exists(expected + n)))
                Assert.True(File.ReadAllBytes(expected + name).SequenceEqual(File.ReadAllBytes(actual + name)), name);
        }

        /// <summary>
        /// An item belongs to a test when either end is one of its servers, so a server-to-server
        /// job counts for both.
        /// </summary>
        static bool Mine(TransferItem item, Server[] servers) => servers.Contains(item.SourceServer) || servers.Contains(item.TargetServer);

        /// <summary>Waits until the queue holds no transfer of these servers; none of them may have failed.</summary>
        static async Task Drained(LogCapture log, params Server[] servers)
        {
            var manager = TransferManager.Instance();
            // ToArray snapshots the queue on each poll; if the list changes during enumeration,
            // Until catches the InvalidOperationException and polls again.
            await TestServer.Until(() => !manager.GetQueueItems().ToArray().Any(i => Mine(i, servers)), () => "the transfers\n" + log);
            // After the queue is empty, any failed item of these servers fails the test, with the
            // whole log as the message.
            Assert.False(manager.GetFailedItems().ToArray().Any(i => Mine(i, servers)), log.ToString());
        }

        /// <summary>
        /// One full session per kind: login through a password prompt, browsing, folder edits,
        /// upload and download of a tree, deletes, and a check that the tab's listing agrees with
        /// the disk.
        /// </summary>
        [Theory]
        [InlineData("Local")]
        [InlineData("FTP")]
        [InlineData("FTPES")]
        [InlineData("FTPS")]
        [InlineData("SFTP")]
        [InlineData("WebDAV")]
        [InlineData("WebDAVS")]
        public async Task BrowseEditUploadAndDownload(string kind)
        {
            using var server = await TestServer.Start(kind);
            using var log = new LogCapture();
            Directory.CreateDirectory(server.Folder + "seed");
            File.WriteAllText(server.Folder + "seed/inner.txt", "inner");
            File.WriteAllText(server.Folder + "hello.txt", "hello");
            var phone = TestPhone.Instance;
            // TestPhone.Instance lives for the whole run, so the count is taken first and the last
            // check sees only this test's prompts.
            int asked = phone.PassWordAsked;
            if (kind != "Local")
            {
                // With LoginType.Ask and no stored password, login has to call AskPassWord, which
                // returns the test's credentials; Local has no login and asks nothing.
                server.Entry.LoginType = LoginType.Ask;
                server.Entry.Password = string.Empty;
                phone.PassWordAnswer = Tuple.Create(TestServer.User, TestServer.Pass);
            }

            var remote = await Tab(server);
            Assert.True(remote.IsConnected, log.ToString());
            bool tls = kind is "FTPES" or "FTPS" or "WebDAVS";
            // A TLS handshake logs a line starting with SSL, and WebDAVS logs a PROPFIND to an
            // https address; exactly the three TLS kinds must show one of them.
            Assert.Equal(tls, log.Entries.Any(e => e.LogMsg.StartsWith("SSL ") || e.LogMsg.StartsWith("PROPFIND https://")));
            Assert.Equal(server.Home, remote.CurrentDir);
            Assert.Contains(remote.Items, i => i.Name == "hello.txt" && !i.Dir && i.Size == 5);
            Assert.Contains(remote.Items, i => i.Name == "seed" && i.Dir);
            await remote.ChangeDir("seed");
            Assert.Equal(server.Home + "seed/", remote.CurrentDir);
            Assert.Contains(remote.Items, i => i.Name == "inner.txt");
            await remote.ChangeDir("..");
            Assert.Equal(server.Home, remote.CurrentDir);

            await remote.CreateDirectory("made");
            await remote.RenameFile("hello.txt", "renamed.txt");
            await remote.RenameDir("made", "made2");
            // The edits are checked on the server's own folder, not only through the tab.
            Assert.True(Directory.Exists(server.Folder + "made2"), log.ToString());
            Assert.Equal("hello", File.ReadAllText(server.Folder + "renamed.txt"));

            // up is the upload source and down the download target, so the two directions never
            // read each other's files.
            string up = PhoneFolder("up"), down = PhoneFolder("down");
            MakeTree(up);
            var phoneTab = await PhoneTab(up);
            // TransferFile is not awaited, while TraverseDir is awaited as it walks dir; Drained
            // then waits until the queue has finished both.
            phoneTab.TransferFile("file.bin", remote);
            await phoneTab.TraverseDir(new List<string> { "dir" }, remote);
            await Drained(log, server.Entry);
            AssertSameTree(up, server.Folder);

            // Refresh lets the remote tab see the uploaded file.bin and dir; the third argument
            // sends the download into down instead of phoneTab's current folder.
            await remote.Refresh();
            remote.TransferFile("file.bin", phoneTab, down);
            await remote.TraverseDir(new List<string> { "dir" }, phoneTab, down);
            await Drained(log, server.Entry);
            AssertSameTree(server.Folder, down);

            await remote.DeleteFile("renamed.txt");
            // Deleting dir removes its whole subtree, empty leaf included, which leaves the three
            // entries below.
            await remote.DeleteDir("dir");
            await remote.Refresh();
            string[] left = { "file.bin", "made2", "seed" };
            Assert.Equal(left, Directory.GetFileSystemEntries(server.Folder).Select(Path.GetFileName).OrderBy(n => n));
            // The tab's listing must equal the disk apart from the parent entry "..".
            Assert.Equal(left, remote.Items.Select(i => i.Name).Where(n => n != "..").OrderBy(n => n));
            Assert.Empty(log.TabErrors);
            // Exactly one password prompt for remote kinds, and none for Local.
            Assert.Equal(kind == "Local" ? asked : asked + 1, phone.PassWordAsked);
            await remote.Close();
            await phoneTab.Close();
        }

        [Fact]
        public async Task ServerToServerByFxpAndThroughTheWorker()
        {
            using var ftp1 = await TestServer.Start("FTPES");
            using var ftp2 = await TestServer.Start("FTPES");
            using var sftp = await TestServer.Start("SFTP");
            using var log = new LogCapture();
            MakeTree(ftp1.Folder);
            MakeTree(sftp.Folder);
            var a = await Tab(ftp1);
            var b = await Tab(ftp2);
            var c = await Tab(sftp);

            // DirectFXP is global, so finally turns it off even when a transfer fails, and later
            // tests copy through the worker.
            Options.Setting.DirectFXP = true;
            try
            {
                a.TransferFile("file.bin", b);
                await a.TraverseDir(new List<string> { "dir" }, b);
                await Drained(log, ftp1.Entry, ftp2.Entry);
            }
            finally
            {
                Options.Setting.DirectFXP = false;
            }
            // FXP: the data went from server to server, not through the worker's own RETR and STOR
            Func<LogEventArgs, bool> relayed = e => e.LogType.StartsWith("[T]") && e.LogLevel == LogLevel.Command && (e.LogMsg.StartsWith("RETR") || e.LogMsg.StartsWith("STOR"));
            Assert.DoesNotContain(log.Entries, e => relayed(e));
            AssertSameTree(ftp1.Folder, ftp2.Folder);
            // SSL on FXP off: both servers were asked for clear data connections
            Assert.True(log.Entries.Count(e => e.LogType.StartsWith("[T]") && e.LogMsg == "PROT C") >= 2, log.ToString());

            // The SFTP tree goes to /from-sftp/ on ftp2 so it does not land on the tree the FXP
            // copy just wrote.
            c.TransferFile("file.bin", b, "/from-sftp/");
            await c.TraverseDir(new List<string> { "dir" }, b, "/from-sftp/");
            await Drained(log, sftp.Entry, ftp2.Entry);
            AssertSameTree(sftp.Folder, ftp2.Folder + "from-sftp/");
            Assert.Contains(log.Entries, e => relayed(e));
            Assert.Empty(log.TabErrors);
        }

        [Theory]
        [InlineData("FTP", "Authentication failed")]
        [InlineData("SFTP", "Permission denied")]
        [InlineData("WebDAV", "401")]
        public async Task WrongPasswordAndServerGoneFailWithTheErrorLogged(string kind, string error)
        {
            using var server = await TestServer.Start(kind);
            using var log = new LogCapture();
            // The stopwatch bounds the whole test, so the failed login and the lost server must
            // end in errors within 60 s instead of hanging.
            var watch = Stopwatch.StartNew();
            server.Entry.Password = "wrong";
            var tab = await Tab(server);
            Assert.Contains(log.Errors, e => e.Contains(error));
            Assert.False(tab.IsActioning);
            // WebDAV has no login of its own: its first listing meets the 401
            Assert.Equal(kind == "WebDAV", tab.IsConnected);

            // SFTP keeps the wrong password and logs in with the key file; the other kinds get the
            // right password back.
            if (kind == "SFTP")
            {
                // a key file from the settings logs in where the password does not
                Options.Setting.SFTPKeyFiles.Add(new SFTPKeyFile { Path = TestServer.SftpKeyFile });
                try
                {
                    tab = await Tab(server);
                }
                finally
                {
                    // SFTPKeyFiles is a global setting, cleared in finally so later tests log in
                    // by password only.
                    Options.Setting.SFTPKeyFiles.Clear();
                }
            }
            else
            {
                server.Entry.Password = TestServer.Pass;
                tab = await Tab(server);
            }
            // The server folder is still empty here, so a good login lists no items.
            Assert.True(tab.IsConnected && tab.Items.Count == 0, log.ToString());

            // the FTP server ends in the middle of listing "gone"; the others are gone before it
            Directory.CreateDirectory(server.Folder + "gone");
            // The error count before ChangeDir, so the check after it demands a new error.
            int errors = log.Errors.Length;
            if (kind != "FTP")
                server.Stop();
            await tab.ChangeDir("gone");
            Assert.True(log.Errors.Length > errors, log.ToString());
            Assert.False(tab.IsActioning);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60));
        }

        [Theory]
        [InlineData("FTP")]
        [InlineData("SFTP")]
        [InlineData("WebDAV")]
        public async Task TargetThatExistsIsOverwrittenResumedOrSkipped(string kind)
        {
            // Each kind is run in both directions, phone to server and server to phone, with five
            // files that already exist at the target and an answer chosen for each.
            using var server = await TestServer.Start(kind);
            using var log = new LogCapture();
            var phone = TestPhone.Instance;
            string local = PhoneFolder("exists");
            var remote = await Tab(server);
            var phoneTab = await PhoneTab(local);
            // part is 100000 zero bytes. resumed is what a resume must leave: those zeros followed
            // by Big from byte 100000 on, because the target keeps its bytes and the rest of the
            // source is appended.
            byte[] part = new byte[100000], resumed = part.Concat(Big.Skip(part.Length)).ToArray();
            try
            {
                // rclone's SFTP server opens every upload with O_TRUNC and can't seek in it: no resumed upload there
                var directions = new[] { (local, server.Folder, phoneTab, remote), (server.Folder, local, remote, phoneTab) };
                // Each tuple is (source folder, target folder, source tab, target tab); for SFTP
                // the first, upload, direction is skipped.
                foreach (var (from, to, source, target) in directions.Skip(kind == "SFTP" ? 1 : 0))
                {
                    // over.bin puts Small over Big and resume.bin puts Big over the shorter part,
                    // while the other three put Small over the text "old".
                    File.WriteAllBytes(from + "over.bin", Small);
                    File.WriteAllBytes(to + "over.bin", Big);
                    File.WriteAllBytes(from + "resume.bin", Big);
                    File.WriteAllBytes(to + "resume.bin", part);
                    foreach (string name in new[] { "rename.bin", "skip1.bin", "skip2.bin" })
                    {
                        File.WriteAllBytes(from + name, Small);
                        File.WriteAllText(to + name, "old");
                    }
                    await source.Refresh();
                    await target.Refresh();
                    int asked = phone.FileExistAsked;
                    // the phone's rename box fails (it throws): the files after it are still asked
                    foreach (var (name, answer) in new[] { ("over.bin", TargetExist.Overwrite), ("resume.bin", TargetExist.Resume), ("rename.bin", TargetExist.Rename), ("skip1.bin", TargetExist.Skip), ("skip2.bin", TargetExist.Overwrite) })
                    {
                        // Always is set only with Skip, so skip1's answer is remembered and skip2
                        // is not asked.
                        phone.FileExistAnswer = new AskRet { TaskExist = answer, Always = answer == TargetExist.Skip };
                        // Each file is queued and drained alone, so its prompt reads the answer
                        // set just above.
                        source.TransferFile(name, target);
                        await Drained(log, server.Entry);
                    }
                    // skip2 is not asked: skip1's answer holds "always"
                    Assert.Equal(asked + 4, phone.FileExistAsked);
                    Assert.Equal(Small, File.ReadAllBytes(to + "over.bin"));
                    // a WebDAV target can't be appended to: its resumed upload starts over
                    Assert.Equal(from == local && kind == "WebDAV" ? Big : resumed, File.ReadAllBytes(to + "resume.bin"));
                    Assert.Equal("old", File.ReadAllText(to + "skip1.bin"));
                    Assert.Equal("old", File.ReadAllText(to + "skip2.bin"));
                }
            }
            finally
            {
                // Both directions' actions on the shared manager go back to TargetExist.Setting,
                // so an "always" answer from this test does not reach later tests.
                TransferManager.Instance().LocalToServerAction = TargetExist.Setting;
                TransferManager.Instance().ServerToLocalAction = TargetExist.Setting;
            }
            // Errors logged on transfer lines are allowed; only errors from the tabs fail the
            // test.
            Assert.Empty(log.TabErrors);
        }
    }
}
