/*
 * Runs server jobs against one FTP server on this machine, shared by all tests and started on
 * first use. Each test adds its own server entry with AddFtpServer, usually logs in with Connect,
 * and then checks files in FtpFolder or Storage, which tests also write directly. The wait command
 * lets background work finish before the screen is read. Global settings such as the speed limits
 * and the existing-target action are changed and put back inside the test, because the single app
 * instance carries them into every later test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Tests;
using Xamarin.Forms;
using Xunit;
using static FTPRushMobile.Tests.PhoneUser;

namespace FTPRushMobile.Tests
{
    /// <summary>
    /// The jobs on a server (the test FTP server), from the app's start, by the host's commands
    /// </summary>
    public class RemoteJobTests
    {
        /// <summary>
        /// Logs the server in from the servers tab; the remote tab shows its home
        /// </summary>
        static void Connect(string name)
        {
            // Home first, so the server name can be tapped on the servers tab; the refresh lists
            // the home folder again, since tests write into FtpFolder directly.
            Home();
            Do("tap " + name, "wait", "tap buttonMore", "tap Refresh", "wait");
        }

        [Fact]
        public void ConnectAsksForAPasswordRemembersItAndDisconnects()
        {
            // The Ask for password login type leaves the password unsaved, so tapping the server
            // brings up AskPassPage.
            AddFtpServer("asking", "Ask for password");

            Assert.Contains("popup AskPassPage", Do("tap asking"));
            string listed = Do("set entryPass secret", "tap ButtonOK", "wait");
            Assert.Contains("*1 Remote", listed);
            Assert.Contains("welcome.txt", listed);

            Assert.Contains("Not connected", Do("tap buttonMore", "tap Disconnect", "wait"));
            // After a disconnect, Connect offers the server list; tapping asking again lists
            // welcome.txt with no password popup, so the typed password was remembered.
            Assert.Contains("popup SelectServerPage", Do("tap buttonMore", "tap Connect"));
            Assert.Contains("welcome.txt", Do("tap asking", "wait"));
            Do("tap buttonMore", "tap Disconnect", "wait");
        }

        [Fact]
        public void RemoteTabBrowsesAndEditsFiles()
        {
            // The tree is made on the server's disk before the login, so the first listing already
            // shows it.
            string tree = Folder(FtpFolder, "tree");
            Folder(tree, "sub");
            File.WriteAllText(tree + "f1.txt", "1");
            File.WriteAllText(tree + "f2.txt", "2");
            AddFtpServer("browsing");
            Connect("browsing");

            Assert.Contains("label: /tree/", Do("tap tree"));
            Assert.Contains("label: /tree/sub/", Do("tap sub", "wait"));
            // The newline after the label, with \r stripped, proves going up from sub shows
            // exactly /tree/.
            Assert.Contains("label: /tree/\n", Do("tap ..", "wait").Replace("\r", ""));
            File.WriteAllText(tree + "new.txt", "new");
            Assert.Contains("new.txt", Do("tap buttonMore", "tap Refresh", "wait"));

            Do("tap buttonMore", "tap New Folder", "set DirNameEntry made", "tap ButtonOK", "wait");
            Do("tap [ ] " + Row("f1.txt"), "tap Button_Rename", "set NameEntry g1.txt", "tap ButtonOK", "wait");
            Do("tap [ ] " + Row("f2.txt"), "tap [ ] " + Row("sub"), "tap Button_Delete", "wait");
            // f1.txt was renamed to g1.txt, and f2.txt and sub were deleted, leaving g1.txt, made
            // and new.txt on the server's disk.
            Assert.Equal(new[] { "g1.txt", "made", "new.txt" }, Directory.GetFileSystemEntries(tree).Select(Path.GetFileName).OrderBy(n => n));

            // a big dir, several deleted at once: each delete lists the dir again while the next one changes it
            for (int i = 0; i < 1500; i++)
                File.WriteAllText(tree + "m" + i + ".dat", "");
            // Refresh lists the 1500 files written straight into the folder.
            Do("tap buttonMore", "tap Refresh", "wait");
            // Ticks rows 70, 140 and so on up to 1400, twenty in all, then deletes them in one go.
            Do(Enumerable.Range(1, 20).Select(i => "tap [ ] " + i * 70).Append("tap Button_Delete").Append("wait").ToArray());
            // 3 remaining entries plus 1500 new files minus 20 deleted gives 1483.
            Assert.Equal(1483, Directory.GetFileSystemEntries(tree).Length);
            // Takes the name from each row, the text between "] " and the first " | ".
            var shown = Screen().Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("[")).Select(l => l.Substring(l.IndexOf("] ") + 2).Split(" | ")[0]);
            // After the overlapping deletes, the listing must match the disk exactly, plus the ..
            // row.
            Assert.Equal(Directory.GetFileSystemEntries(tree).Select(Path.GetFileName).Append("..").OrderBy(n => n), shown.OrderBy(n => n));

            // Home Directory goes back to the FTP root, shown as / on its own line.
            Assert.Contains("label: /\n", Do("tap buttonMore", "tap Home Directory", "wait").Replace("\r", ""));
            Do("tap buttonMore", "tap Disconnect", "wait");
        }

        [Fact]
        public void FilesAndDirsAreTransferredBothWaysThroughTheQueue()
        {
            string up = Folder(Storage, "up");
            File.WriteAllText(up + "a.txt", "upload a");
            File.WriteAllText(Folder(up, "d") + "b.txt", "upload b");
            File.WriteAllText(Folder(FtpFolder, "down") + "r.txt", "download r");
            File.WriteAllBytes(FtpFolder + "down/slow.bin", new byte[1500000]);
            AddFtpServer("transfers");
            Connect("transfers");
            OpenLocal("up");

            // A ticked local folder is uploaded with its contents, so d/b.txt arrives next to
            // a.txt in the server's home.
            Do("tap [ ] " + Row("a.txt"), "tap [ ] " + Row("d"), "tap Button_Transfer", "wait");
            Assert.Equal("upload a", File.ReadAllText(FtpFolder + "a.txt"));
            Assert.Equal("upload b", File.ReadAllText(FtpFolder + "d/b.txt"));

            // Downloads land in the folder the local tab shows, which is up after OpenLocal.
            Do("tab 1", "tap down", "wait");
            Do("tap [ ] " + Row("r.txt"), "tap Button_Transfer", "wait");
            Assert.Equal("download r", File.ReadAllText(up + "r.txt"));

            // The transfer tab's list 1 must include both the upload and the download just
            // finished; tapping its row 0 opens the task's details.
            string successful = Do("tab 3 1");
            Assert.Contains("r.txt", successful);
            Assert.Contains("b.txt", successful);
            Assert.Contains("popup TaskDetailPage", Do("row 0"));
            Do("tap ButtonClose");

            // at 100 KB/s the queue shows the download running, and Stop leaves its local file partial
            Options.Setting.ServerToLocalSpeedLimit = 100;
            Do("tab 1");
            Do("tap [ ] " + Row("slow.bin"), "tap Button_Transfer");
            // At 100 KB/s the 1,500,000-byte file takes about 15 seconds, so the queue still shows
            // it running with a percentage.
            Assert.Matches(@"slow\.bin \| \d+%", Do("tab 3 0"));
            Do("tap buttonMore", "tap " + Options.Lang[L.LB_StopProcess], "wait");
            // The limit is reset before the assertion, so a failed check cannot slow the tests
            // that follow.
            Options.Setting.ServerToLocalSpeedLimit = 0;
            // A partial file is at least 1 byte and short of the full 1,500,000.
            Assert.InRange(new FileInfo(up + "slow.bin").Length, 1, 1499999);
            Do("tap buttonMore", "tap " + Options.Lang[L.LB_TransferClear]);
        }

        [Fact]
        public void AnExistingTargetAsksToOverwriteResumeRenameOrSkip()
        {
            string local = Folder(Storage, "exists");
            File.WriteAllText(local + "e.txt", "new content");
            File.WriteAllText(FtpFolder + "e.txt", "old");
            AddFtpServer("exists");
            Connect("exists");
            OpenLocal("exists");
            string transfer = "tap [ ] " + Row("e.txt");

            // The remote e.txt already exists, so the upload stops with AskActionPage.
            Assert.Contains("popup AskActionPage", Do(transfer, "tap Button_Transfer", "wait"));
            Do("tap LabelOverwrite", "tap ButtonOK", "wait");
            Assert.Equal("new content", File.ReadAllText(FtpFolder + "e.txt"));

            File.WriteAllText(FtpFolder + "e.txt", "new");
            // Resume keeps the 3 bytes of "new" and sends the local file from offset 3, so the
            // result is "new" plus " content", which equals the local text.
            Do(transfer, "tap Button_Transfer", "wait", "tap LabelResume", "tap ButtonOK", "wait");
            Assert.Equal("new content", File.ReadAllText(FtpFolder + "e.txt"));

            // Rename asks for a new name, prefilled with e.txt.
            Assert.Contains("NameEntry: [e.txt]", Do(transfer, "tap Button_Transfer", "wait", "tap LabelRename", "tap ButtonOK", "wait"));
            Do("set NameEntry e2.txt", "tap ButtonOK", "wait");
            Assert.Equal("new content", File.ReadAllText(FtpFolder + "e2.txt"));

            File.WriteAllText(FtpFolder + "e.txt", "old");
            Do(transfer, "tap Button_Transfer", "wait", "tap LabelSkip", "set CheckBoxAlways on", "tap ButtonOK", "wait");
            // With Always ticked, the skip applies without asking, so the remote file keeps "old"
            // and list 3 names e.txt.
            Assert.DoesNotContain("popup", Do(transfer, "tap Button_Transfer", "wait"));
            Assert.Equal("old", File.ReadAllText(FtpFolder + "e.txt"));
            Assert.Contains("e.txt", Do("tab 3 3"));
            // Puts the upload's existing-target action back to the setting, so later tests are
            // asked again.
            FTPRushCore.Transfer.TransferManager.Instance().LocalToServerAction = FTPRushCore.Models.TargetExist.Setting;
        }

        [Fact]
        public void FailedQueuedAndManualTransfersAreStartedResetAndCleared()
        {
            Folder(Storage, "manual");
            File.WriteAllText(FtpFolder + "m.txt", "manual");
            AddFtpServer("manual");
            Connect("manual");
            OpenLocal("manual");
            Do("tab 1");

            // With Queue ticked, the manual download waits in the queue, shown as (1), until Start
            // runs it.
            Do("tap buttonMore", "tap Manual Transfer", "set entryFileName m.txt", "set checkBoxQueue on", "tap ButtonOK");
            Assert.Contains("(1)", Do("tab 3"));
            Do("tap buttonMore", "tap " + Options.Lang[L.LB_StartProcess], "wait");
            Assert.Equal("manual", File.ReadAllText(Storage + "manual/m.txt"));

            // A missing remote file makes the transfer fail, so it appears in list 2.
            Do("tab 1", "tap buttonMore", "tap Manual Transfer", "set entryFileName missing.txt", "set checkBoxRename on", "set entryNewName saved.txt", "tap ButtonOK", "wait");
            string failed = Do("tab 3 2");
            Assert.Contains("missing.txt", failed);
            // Reset moves the failed item back to the queue in list 0, which then shows (1);
            // clearing empties the queue.
            Assert.Contains("(1)", Do("tap [ ] " + Row("missing.txt"), "tap Button_Reset", "tab 3 0"));
            Do("tap buttonMore", "tap " + Options.Lang[L.LB_TransferClear]);
            Assert.Equal(0, ViewModels.TransferViewModel.Instance().QueueCount);
        }

        [Fact]
        public async Task ARemoteFileOpensAfterItsDownloadAndCancelStopsADownload()
        {
            File.WriteAllText(FtpFolder + "open.txt", "open me");
            File.WriteAllText(FtpFolder + "open2.txt", "open me too");
            File.WriteAllBytes(FtpFolder + "big.bin", new byte[200000]);
            AddFtpServer("opening");
            Connect("opening");
            // The local tab is set to the storage root, because files opened from the remote tab
            // are downloaded there.
            Do("tab 2", "tap buttonMore", "tap Home Directory", "tab 1");

            // With the Ask action, opening a file shows a dialog; choosing Share hands the
            // downloaded path to the phone.
            Do("tab 4", "tap CellAction", "set PickerAction Ask", "tap ButtonOK", "tab 1");
            Assert.Contains("dialog: ", Do("tap open.txt", "wait"));
            Do("tap " + Options.Lang[L.Share]);
            // Phone actions happen between screens, so they are checked in PhoneDid rather than in
            // the returned screen.
            Assert.Contains("phone shares: " + Storage + "open.txt", Output.PhoneDid);
            Do("tab 4", "tap CellAction", "set PickerAction Open", "tap ButtonOK", "tab 1");
            Do("tap open2.txt", "wait");
            Assert.Contains("phone opens: " + Storage + "open2.txt", Output.PhoneDid);

            // At 10 KB/s the 200,000-byte file takes about 20 seconds, leaving time to cancel from
            // the loading popup.
            Options.Setting.ServerToLocalSpeedLimit = 10;
            Assert.Contains("popup LoadingPage", Do("tap big.bin"));
            // The loading popup's binding context is the download itself, read on the UI thread so
            // its error can be polled.
            var download = (TransferItem)UiThread.Invoke(() => Phone.TopScreen.BindingContext);
            Do("tap CancelButton", "wait");
            // Waits up to 30 for the download to report the localized cancel message.
            await TestServer.Until(() => download.Error?.Contains(Options.Lang[L.TRANSFER_CANCELED]) == true, "the cancel", 30);
            Options.Setting.ServerToLocalSpeedLimit = 0;
            Assert.DoesNotContain(Output.PhoneDid, line => line.Contains("big.bin"));
            // A cancelled download must not be opened and must not leave the full 200,000 bytes on
            // disk.
            Assert.False(File.Exists(Storage + "big.bin") && new FileInfo(Storage + "big.bin").Length == 200000);
        }

        [Fact]
        public void PickedPhotosAndFilesAreUploaded()
        {
            string picked = Folder(Storage, "pick");
            File.WriteAllText(picked + "photo.jpg", "photo");
            File.WriteAllText(picked + "doc.pdf", "doc");
            AddFtpServer("uploads");
            Connect("uploads");

            // The line after each menu item answers the picker; the files go to the remote tab's
            // folder, the server's home after Connect.
            Do("tap buttonMore", "tap Upload Photo", picked + "photo.jpg", "wait");
            Do("tap buttonMore", "tap Upload File", picked + "doc.pdf", "wait");
            Assert.Equal("photo", File.ReadAllText(FtpFolder + "photo.jpg"));
            Assert.Equal("doc", File.ReadAllText(FtpFolder + "doc.pdf"));
        }

        [Fact]
        public void SharedFilesAreUploadedIntoAChosenServerDir()
        {
            string outside = Folder(Storage, "outside-share");
            File.WriteAllText(outside + "to-server.txt", "shared up");
            AddFtpServer("sharing");

            // Sharing and choosing a server logs in and opens a server folder chooser, where a new
            // folder is made, entered and selected.
            Do("share " + outside + "to-server.txt", "tap sharing", "wait");
            Do("tap ButtonCreate", "set DirNameEntry shared-in", "tap ButtonOK", "wait", "tap shared-in", "wait", "tap ButtonSelect", "wait");
            Assert.Equal("shared up", File.ReadAllText(FtpFolder + "shared-in/to-server.txt"));
        }

        [Fact]
        public void CancelledPromptsAndPickersDoNothing()
        {
            AddFtpServer("cancelling", "Ask for password");
            // Cancelling the password prompt aborts the login; dismissing the alert leaves the tab
            // not connected.
            Assert.Contains("text: Cancel Login", Do("tap cancelling", "tap ButtonCancel", "wait"));
            Assert.Contains("Not connected", Do("tap OK"));

            AddFtpServer("picking");
            Connect("picking");
            int files = Directory.GetFiles(FtpFolder).Length;
            // An empty picker answer must upload nothing, so the server's file count stays the
            // same.
            Do("tap buttonMore", "tap Upload File", "", "wait");
            Assert.Equal(files, Directory.GetFiles(FtpFolder).Length);
        }
    }
}
