// Stand-in for the Android app project and the phone: starts the app as Android's main activity would, shows the
// top screen as text, and takes typed commands that act as a user's taps (see Commands in the README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FTPRushCore.Cache;
using FTPRushCore.ViewModels;
using FTPRushCore;
using FTPRushCore.Transfer;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using FTPRushMobile.Views;

namespace FTPRushMobile.Host
{
    public static class Program
    {
        public static App App { get; private set; }
        public static PhoneStorage Storage { get; private set; }

        /// <summary>
        /// What the main activity does: the platform, the phone's IFileHelper, then the app, started
        /// </summary>
        public static App Start(string dataFolder, TextWriter output)
        {
            UiThread.UnhandledException += e => output.WriteLine("error: " + e.Message);
            Device.RuntimePlatform = Device.Android;
            Rush.DeviceOS = DeviceOS.Android;
            Storage = new PhoneStorage(dataFolder, output);
            Rush.FileHelper = Storage;
            Phone.UriOpened += uri => output.WriteLine("phone opens: " + uri);
            Application.PropertiesFolder = Storage.GetSettingFolder();
            App = UiThread.Invoke(() => new App());
            UiThread.Run(App.SendStart);
            UiThread.WaitIdle(TimeSpan.FromSeconds(10));
            return App;
        }

        public static int Main(string[] args)
        {
            string dataFolder = "ftprush-data";
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--data")
                    dataFolder = args[i + 1];
            }

            var output = Console.Out;
            Phone.QuitRequested += () => Environment.Exit(0);
            Start(dataFolder, output);
            Storage.Ended += () => Environment.Exit(0);

            var commands = new Commands(output);
            commands.Print();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!commands.Execute(line))
                    break;
            }
            UiThread.Run(App.SendSleep);
            return 0;
        }
    }

    /// <summary>
    /// The typed commands: tap, row, set, tab, back, share, wait, quit; each prints the screen after it
    /// </summary>
    public class Commands
    {
        private readonly TextWriter _output;

        public Commands(TextWriter output)
        {
            _output = output;
        }

        /// <summary>
        /// false when the program should end
        /// </summary>
        public bool Execute(string line)
        {
            if (Program.Storage.PendingPick != null)
            {
                Program.Storage.AnswerPick(line);
                Print();
                return true;
            }

            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return true;
            string rest = line.Trim().Substring(words[0].Length).Trim();
            try
            {
                switch (words[0])
                {
                    case "quit":
                        return false;
                    case "tap":
                        Tap(rest);
                        break;
                    case "row":
                        Phone.Tap(Rows()[int.Parse(rest)]);
                        break;
                    case "set":
                        Set(words[1], rest.Substring(words[1].Length).Trim());
                        break;
                    case "tab":
                        var tabs = (TabbedPage)Program.App.MainPage;
                        Page tab = tabs.Children[int.Parse(words[1])];
                        Phone.Tap(tab);
                        if (words.Length > 2)
                            Phone.Tap(((TabbedPage)((NavigationPage)tab).RootPage).Children[int.Parse(words[2])]);
                        break;
                    case "back":
                        Phone.PressBack();
                        break;
                    case "share":
                        var files = words.Skip(1).ToList();
                        UiThread.Run(() => _ = Program.App.ShareFiles(files));
                        break;
                    case "wait":
                        Wait(words.Length > 1 ? double.Parse(words[1]) : 60);
                        break;
                    default:
                        throw new ArgumentException("unknown command " + words[0] + " (tap, row, set, tab, back, share, wait, quit)");
                }
            }
            catch (Exception e)
            {
                _output.WriteLine("error: " + e.Message);
            }
            Print();
            return true;
        }

        /// <summary>
        /// Waits longer than a print does, and for a download and the transfer queue too; or until the app asks the user
        /// </summary>
        public static bool Wait(double seconds)
        {
            return Settle(seconds, () => TransferManager.Instance().IsActive || PopupNavigation.Instance.PopupStack.LastOrDefault() is LoadingPage);
        }

        /// <summary>
        /// Until the UI thread has nothing to do, no work goes on (Working), and nothing else is
        /// </summary>
        public static bool Settle(double seconds, Func<bool> busy)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (UiThread.WaitIdle(end - DateTime.Now) && !UiThread.Invoke(() => Working(busy)))
                {
                    Thread.Sleep(250);
                    if (UiThread.WaitIdle(TimeSpan.Zero) && !UiThread.Invoke(() => Working(busy)))
                        return true;
                }
                Thread.Sleep(20);
            }
            return false;
        }

        /// <summary>
        /// Work goes on: a handler that has not ended (a login, a disconnect, a share target's Select), a file tab's action or
        /// listing, work queued for the thread pool (a listing's sort), or what busy says; a download shows its progress until
        /// it ends. While the transfer queue runs, its transfers keep handlers and pool work going until they end, so neither
        /// counts then: the screen shows the queue in progress. Unless the app waits for the user: an action sheet, a picker,
        /// or a popup that asks something (a share target's views are screens, as the root page is)
        /// </summary>
        private static bool Working(Func<bool> busy)
        {
            var top = PopupNavigation.Instance.PopupStack.LastOrDefault();
            if (Phone.Dialogs.Count > 0 || Program.Storage.PendingPick != null
                || (top != null && !(top is ActionPage || top is LoadingPage || top is SelectShareTargetView || top is SelectShareTargetFileView)))
                return false;
            if (busy())
                return true;
            bool transferring = TransferManager.Instance().IsActive;
            return !(top is LoadingPage) && (!transferring && (UiThread.Operations > 0 || ThreadPool.PendingWorkItemCount > 0) || FileViewModels().Any(vm => vm.IsActioning || Listing(vm)));
        }

        /// <summary>
        /// A file tab with no rows yet after a dir change (its listing starts after a short delay): a dir other than the root
        /// shows ".." at least, the root shows the files that its cached listing holds
        /// </summary>
        private static bool Listing(FileViewModel vm)
        {
            return vm.IsConnected && vm.Items.Count == 0 && (vm.CurrentDir != "/" || DirectoryCache.Instance().GetCahceList("/", vm.Server)?.Count > 0);
        }

        private static IEnumerable<FileViewModel> FileViewModels()
        {
            foreach (var view in new[] { App.GetPage(PageType.First), App.GetPage(PageType.Second) }.OfType<FileView>())
            {
                yield return view.GetLocalViewModel();
                yield return view.GetRemoteViewModel();
            }
            foreach (var view in PopupNavigation.Instance.PopupStack.OfType<SelectShareTargetFileView>())
                yield return view.GetViewModel();
        }

        private void Tap(string target)
        {
            Dialog dialog = Phone.Dialogs.LastOrDefault();
            if (dialog != null)
            {
                dialog.Answer(target);
                return;
            }

            string[] words = target.Split(' ');
            if (words.Length > 1 && int.TryParse(words.Last(), out int row))
            {
                string name = string.Join(" ", words.Take(words.Length - 1));
                Phone.Tap(Find(name, Rows()[row]));
                return;
            }
            Phone.Tap(Find(target, Phone.TopScreen));
        }

        private void Set(string name, string value)
        {
            Element element = Find(name, Phone.TopScreen);
            switch (element)
            {
                case Entry entry:
                    Phone.Type(entry, value);
                    break;
                case Picker picker:
                    Phone.Choose(picker, value);
                    break;
                default:
                    bool? on = element switch
                    {
                        Switch @switch => @switch.IsToggled,
                        SwitchCell cell => cell.On,
                        Controls.CheckBox box => box.IsChecked,
                        _ => null
                    };
                    if (on == null)
                    {
                        throw new ArgumentException(name + " can't be set");
                    }
                    if (on != (value == "on"))
                    {
                        Phone.Tap(element);
                    }
                    break;
            }
        }

        /// <summary>
        /// An element of the screen (or of a list row) by x:Name, else by its text
        /// </summary>
        private static Element Find(string nameOrText, Element root)
        {
            var elements = Phone.Walk(root).Select(e => e.Element).ToList();
            return elements.FirstOrDefault(e => e.StyleId == nameOrText)
                ?? elements.FirstOrDefault(e => Text(e) == nameOrText)
                ?? throw new ArgumentException("no " + nameOrText + " on the screen");
        }

        private static IReadOnlyList<Cell> Rows()
        {
            var list = Phone.Walk(Phone.TopScreen).Select(e => e.Element).OfType<ListView>().FirstOrDefault(l => l.Rows.Count > 0)
                ?? throw new ArgumentException("no list on the screen");
            return list.Rows;
        }

        private static string Text(Element element)
        {
            switch (element)
            {
                case Label label: return label.Text;
                case Button button: return button.Text;
                case Entry entry: return entry.Text;
                case TextCell cell: return cell.Text;
                case SwitchCell cell: return cell.Text;
                case Controls.CheckBox box: return ((box.IsChecked ? "[x] " : "[ ] ") + box.Text).Trim();
                default: return null;
            }
        }

        /// <summary>
        /// The top screen as text: the tab bar when the root page shows, each visible element, list rows numbered, dialogs
        /// </summary>
        public void Print()
        {
            Settle(10, () => false);
            var lines = UiThread.Invoke(() => Screen().ToList());
            _output.WriteLine(string.Join(Environment.NewLine, lines));
            _output.WriteLine("--");
            _output.Flush();
        }

        public static IEnumerable<string> Screen()
        {
            Page top = Phone.TopScreen;
            if (top is TabbedPage tabs)
            {
                yield return "tabs: " + TabBar(tabs);
            }
            else
            {
                yield return "popup " + top.GetType().Name;
            }

            int skipDepth = int.MaxValue;
            foreach (var (element, depth) in Phone.Walk(top))
            {
                // a list's rows and a checkbox's parts are shown with it
                if (depth > skipDepth)
                    continue;
                skipDepth = element is ListView || element is Controls.CheckBox ? depth : int.MaxValue;
                string indent = new string(' ', depth);
                string name = string.IsNullOrEmpty(element.StyleId) ? string.Empty : element.StyleId + ": ";
                switch (element)
                {
                    case TabbedPage innerTabs when innerTabs != top:
                        yield return indent + "tabs: " + TabBar(innerTabs);
                        break;
                    case ListView list:
                        yield return indent + name + "list";
                        for (int i = 0; i < list.Rows.Count; i++)
                        {
                            var texts = Phone.Walk(list.Rows[i]).Select(e => e.Element).Where(e => !(e.Parent?.Parent is Controls.CheckBox))
                                .Select(Text).Where(t => !string.IsNullOrEmpty(t));
                            yield return indent + $" [{i}] " + string.Join(" | ", texts);
                        }
                        break;
                    case Entry entry:
                        yield return indent + name + "[" + (entry.IsPassword && !string.IsNullOrEmpty(entry.Text) ? "***" : entry.Text) + "]" + (entry.IsEnabled ? "" : " (disabled)");
                        break;
                    case Picker picker:
                        yield return indent + name + "<" + picker.SelectedItem + "> of " + string.Join(", ", picker.Items);
                        break;
                    case Switch @switch:
                        yield return indent + name + (@switch.IsToggled ? "on" : "off");
                        break;
                    case SwitchCell cell:
                        yield return indent + name + cell.Text + ": " + (cell.On ? "on" : "off");
                        break;
                    case TextCell cell:
                        yield return indent + name + cell.Text + (string.IsNullOrEmpty(cell.Detail) ? "" : ": " + cell.Detail);
                        break;
                    case ProgressBar bar:
                        yield return indent + name + $"progress {bar.Progress:P0}";
                        break;
                    case Controls.CheckBox box:
                        yield return indent + name + Text(box);
                        break;
                    case Button button when button.IsEnabled:
                        yield return indent + name + "(" + button.Text + ")";
                        break;
                    case Label label when !string.IsNullOrEmpty(label.Text):
                        yield return indent + name + label.Text;
                        break;
                }
            }

            foreach (Dialog dialog in Phone.Dialogs)
            {
                yield return "dialog: " + dialog.Title + " [" + string.Join("] [", dialog.Choices) + "]";
            }
        }

        private static string TabBar(TabbedPage tabs)
        {
            return string.Join("  ", tabs.Children.Select((page, i) =>
            {
                string badge = Plugin.Badge.Abstractions.TabBadge.GetBadgeText(page is NavigationPage nav ? nav.RootPage : page);
                return (page == tabs.CurrentPage ? "*" : "") + i + " " + page.Title + (string.IsNullOrEmpty(badge) || badge == "0" ? "" : " (" + badge + ")");
            }));
        }
    }
}
