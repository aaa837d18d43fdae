/*
 * Drives the app through the host's text commands with no server involved, checking the printed
 * screen, files under the phone's storage and the JSON the app saves. Every test starts with Home,
 * because one app instance is shared by all tests, which run one at a time, and each must begin on
 * the servers tab with no popup. Restart launches a second process on the same data folder, so a
 * check on its output proves a change reached disk and loads again. Tests put back what they
 * change, such as the sort order and the server rows they add, so later tests see the state they
 * expect.
 */
using System.IO;
using System.Linq;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.ViewModels;
using Xunit;
using static FTPRushMobile.Tests.PhoneUser;

namespace FTPRushMobile.Tests
{
    /// <summary>
    /// The jobs that need no server, from the app's start, by the host's commands
    /// </summary>
    public class LocalJobTests
    {
        /// <summary>
        /// Reads a file the app saved in its data folder, so a check tests what reached disk rather
        /// than what the screen shows; ApplicationProperties.json holds the server entries and
        /// core_setting.json the sort choice.
        /// </summary>
        static string Saved(string file) => File.ReadAllText(DataFolder + "app/" + file);

        [Fact]
        public void ServersAreAddedEditedDeletedAndKeptAcrossRestarts()
        {
            Home();
            // Puts a group with a nested server straight into the model, not through the screens;
            // the later check for inner.example.org in the saved file shows that nested entries
            // are written out when the list is saved.
            SiteManager.SiteSetting.SitesItem.Children.Add(new SiteItem { Name = "group", Children = { new SiteItem { Name = "inner", Server = new Server { Name = "inner", Host = "inner.example.org" } } } });
            // A name without a host is refused with an alert; the next line dismisses the alert
            // and cancels the dialog, and a later check confirms nohost was never saved.
            string refused = Do("tap buttonAdd", "set entryName nohost", "tap ButtonOK");
            Assert.Contains("Please enter the host", refused);
            Do("tap OK", "tap ButtonCancel");

            Do("tap buttonAdd", "set entryName alpha", "set entryHost ftp://bob:pw@127.0.0.1:2121", "tap ButtonOK");
            Do("tap buttonAdd", "set entryName beta", "set entryHost beta.example.org", "set entryUser u", "set entryPass pw", "tap ButtonOK");
            Do("tap buttonAdd", "set entryName gamma", "set entryHost gamma.example.org", "tap ButtonOK");
            Assert.DoesNotContain("nohost", Saved("ApplicationProperties.json"));
            var alpha = SiteManager.SiteSetting.SitesItem.Children.Single(s => s.Name == "alpha").Server;
            Assert.Equal(("127.0.0.1", 2121, "bob", "pw"), (alpha.Host, alpha.Port, alpha.Username, alpha.Password));
            Assert.Contains("inner.example.org", Saved("ApplicationProperties.json"));
            // The ftpes scheme selects explicit encryption, and the port comes from the URL,
            // giving 2122 and Explicit.
            Do("tap buttonAdd", "set entryName delta", "set entryHost ftpes://127.0.0.1:2122", "tap ButtonOK");
            var delta = SiteManager.SiteSetting.SitesItem.Children.Single(s => s.Name == "delta").Server;
            Assert.Equal((2122, FTPEnryptMode.Explicit), (delta.Port, delta.FTPEnryptMode));

            // beta's password cleared: no copy of it ("pw") is saved
            Do("tap [ ] " + Row("beta"), "tap Button_Edit", "set entryHost beta2.example.org", "set entryPass", "tap ButtonOK");
            // C# evaluates every Row call before Do runs, so all three numbers come from the same
            // screen before any box is ticked.
            string screen = Do("tap [ ] " + Row("alpha"), "tap [ ] " + Row("gamma"), "tap [ ] " + Row("delta"), "tap Button_Delete");
            Assert.Contains("beta", screen);
            Assert.DoesNotContain("alpha", screen);
            Assert.DoesNotContain("gamma", screen);
            // After beta's password is cleared, the saved file must no longer contain this string.
            Assert.DoesNotContain("cHc=", Saved("ApplicationProperties.json"));

            // The second process knows only what was saved, so the beta row and its edited host
            // must survive and the deleted gamma must not.
            string restarted = Restart();
            Assert.Contains("] beta | beta", restarted);
            Assert.DoesNotContain("gamma", restarted);
            Assert.Contains("beta2.example.org", Saved("ApplicationProperties.json"));
            // Removes the row this test left, so later tests do not find it on the shared servers
            // tab.
            Do("tap [ ] " + Row("beta"), "tap Button_Delete");
        }

        [Fact]
        public void LocalTabBrowsesSortsAndSwitchesMode()
        {
            Home();
            // Folder makes the directory under the phone's storage and returns it with a trailing
            // slash, so file names can be appended directly.
            string browse = Folder(Storage, "browse");
            Folder(Storage, "browse/sub");
            File.WriteAllText(browse + "small.txt", "1");
            File.WriteAllText(browse + "large.txt", "1234567890");

            OpenLocal("browse");
            Assert.Contains("label: " + browse, Do("tap sub"));
            // Going up must land exactly on browse. The newline after the label, with \r stripped
            // from Windows output, rules out a longer label such as browse/sub/.
            Assert.Contains("label: " + browse + "\n", Do("tap ..").Replace("\r", ""));
            File.WriteAllText(browse + "new.txt", "12345");
            // new.txt is written straight to disk, so it appears only after Refresh lists the
            // folder again.
            Assert.Contains("new.txt", Do("tap buttonMore", "tap Refresh"));

            // Size descending gives large.txt (10 bytes), then new.txt (5 bytes), then small.txt
            // (1 byte), which the index comparison checks; the choice is saved as sortBy 1.
            string sorted = Do("tap buttonMore", "tap Sort", "tap labelSize", "tap labelDescending", "tap ButtonOK");
            Assert.True(sorted.IndexOf("large.txt") < sorted.IndexOf("new.txt") && sorted.IndexOf("new.txt") < sorted.IndexOf("small.txt"));
            Assert.Contains("\"sortBy\": 1", Saved("core_setting.json"));
            // Restores name ascending, because later tests tap rows by fixed number and rely on
            // that order.
            Do("tap buttonMore", "tap Sort", "tap labelName", "tap labelAscending", "tap ButtonOK");

            Assert.Contains("label: " + Storage, Do("tap sub", "tap buttonMore", "tap Home Directory"));

            // The More menu's Local item turns the remote tab into a second local view, so the
            // tabs read Local 1 and Local 2; Remote switches it back for the remote tests.
            Assert.StartsWith("tabs: 0 Servers  *1 Local 1  2 Local 2", Do("tab 1", "tap buttonMore", "tap Local"));
            Assert.StartsWith("tabs: 0 Servers  *1 Remote  2 Local", Do("tap buttonMore", "tap Remote"));
        }

        [Fact]
        public void LocalFilesAreCreatedRenamedAndDeleted()
        {
            Home();
            string edit = Folder(Storage, "edit");
            Folder(Storage, "edit/old");
            File.WriteAllText(edit + "one.txt", "1");
            File.WriteAllText(edit + "two.txt", "2");

            OpenLocal("edit");
            Do("tap buttonMore", "tap New Folder", "set DirNameEntry made", "tap ButtonOK");
            // The rows are fixed numbers. With made added, the listing holds made, old, one.txt
            // and two.txt; renaming row 3 and deleting rows 2 and 4 must leave only made and
            // renamed.txt, as the final check shows.
            Do("tap [ ] 3", "tap Button_Rename", "set NameEntry renamed.txt", "tap ButtonOK");
            Do("tap [ ] 2", "tap [ ] 4", "tap Button_Delete");

            Assert.Equal(new[] { "made", "renamed.txt" }, Directory.GetFileSystemEntries(edit).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void PhotosAndFilesAreImportedIntoTheLocalDir()
        {
            Home();
            string import = Folder(Storage, "import");
            string picked = Folder(Storage, "picked");
            File.WriteAllText(picked + "p.jpg", "photo");
            File.WriteAllText(picked + "f.pdf", "file");

            OpenLocal("import");
            // The line after the menu item answers the file picker with a path, and that file is
            // copied into the folder the local tab shows.
            Do("tap buttonMore", "tap Import Photo", picked + "p.jpg");
            Do("tap buttonMore", "tap Import File", picked + "f.pdf");
            // An empty answer is a cancelled picker and must import nothing, so the folder ends
            // with just the two picked files.
            Do("tap buttonMore", "tap Import File", "");

            Assert.Equal(new[] { "f.pdf", "p.jpg" }, Directory.GetFiles(import).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void SettingsAreSavedAndInForceAfterARestart()
        {
            Home();
            Do("tab 4", "tap CellTimeOut", "set entryNumber 42", "tap ButtonOK");
            Do("tap CellMaxTransfer", "set entryNumber 3", "tap ButtonOK");
            Do("tap CellAction", "set PickerAction Open", "tap ButtonOK");
            Do("tap CellLanguage", "set PickerLanguage English", "tap ButtonOK");
            string screen = Do("set CellDirectFXP on");

            Assert.Contains("CellVersion: Version: ", screen);
            // The values set through the dialogs and the switch must be live in Options.Setting
            // before any restart.
            Assert.Equal((42, 3, ActionType.Open, true), (Options.Setting.ConnectionTimeOut, Options.Setting.TransferMaxNum, Options.Setting.DefaultActionType, Options.Setting.DirectFXP));
            // The website and support cells hand a link to the phone, which the host prints as a
            // phone opens line.
            Assert.Contains("phone opens: https://www.jalsabex.com", Do("tap CellWebSite"));
            Assert.Contains("phone opens: mailto:", Do("tap CellSupport"));

            // The restarted process opens the settings tab and must show the values this process
            // saved.
            string restarted = Restart("tab 4");
            Assert.Contains("Connection timeout (seconds): 42", restarted);
            Assert.Contains("CellDirectFXP: Direct FXP: on", restarted);
            Assert.Contains("Default action: Open", restarted);
        }

        [Fact]
        public void SharedFilesAreCopiedIntoAChosenLocalDir()
        {
            Home();
            string outside = Folder(Storage, "outside");
            File.WriteAllText(outside + "shared.txt", "shared");
            File.WriteAllText(Folder(outside, "dir") + "in-dir.txt", "in dir");

            // Sharing from outside the app lists its targets by their localized names; choosing
            // Local opens a folder chooser.
            Do("share " + outside + "shared.txt", "tap " + Options.Lang[L.LOCAL]);
            // The chooser can create a folder, enter it and select it as the destination.
            Do("tap ButtonCreate", "set DirNameEntry inbox", "tap ButtonOK", "tap inbox", "tap ButtonSelect");

            Assert.Equal("shared", File.ReadAllText(Storage + "inbox/shared.txt"));
            // A shared folder is copied into the inbox with its contents, and the source is still
            // there afterwards, so sharing copies rather than moves.
            Do("share " + outside + "dir", "tap " + Options.Lang[L.LOCAL], "tap ButtonSelect");
            Assert.Equal("in dir", File.ReadAllText(Storage + "inbox/dir/in-dir.txt"));
            Assert.True(File.Exists(outside + "dir/in-dir.txt"));
        }
    }
}
