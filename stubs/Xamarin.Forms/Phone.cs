// Stand-in for Xamarin.Forms, written from FTPRushMobile's own uses: it keeps state and raises events, and draws nothing.
// Phone (stand-in only; Xamarin.Forms has no such class) is what a host program or a test uses to act as the
// phone's user and to see what the phone would show:
//   Screens / TopScreen            the main page and the popups over it (the top one takes the touches);
//   Walk(root)                     the visible element tree, depth first, each element's children in order;
//   Tap(element)                   a button, menu item, switch, switch or text cell, list row, a view with a tap
//                                  gesture (or inside one), a tab page (selects that tab);
//   Type(entry, text)              types into an entry;
//   Choose(picker, item)           picks an item (SelectedIndexChanged);
//   PressBack()                    the back key: the top popup first, then the main page; false when nothing
//                                  handled it (the app would go to the background);
//   Dialogs                        action sheets waiting for Dialog.Answer;
//   UriOpened                      what Device.OpenUri would open;
//   QuitRequested                  the app called Application.Quit().
// All of them run on the UI thread (UiThread.Invoke) and can be called from any thread. They refuse to touch what a
// user couldn't: something invisible, disabled, or not on the top screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    // The popup layer (Rg.Plugins.Popup's PopupNavigation registers itself here).
    public interface IPopupHost
    {
        IReadOnlyList<Page> Pages { get; }

        void SendBackButtonPressed();
    }

    // An action sheet a page is showing. Answer it with one of Choices, or null to dismiss it.
    public sealed class Dialog
    {
        readonly TaskCompletionSource<string> _answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal Dialog(string title, string cancel, string destruction, string[] buttons)
        {
            Title = title;
            Cancel = cancel;
            Destruction = destruction;
            Buttons = buttons;
        }

        public string Title { get; }

        public string Cancel { get; }

        public string Destruction { get; }

        public IReadOnlyList<string> Buttons { get; }

        public IReadOnlyList<string> Choices => new[] { Destruction }.Concat(Buttons).Append(Cancel).Where(c => c != null).ToList();

        internal Task<string> Result => _answer.Task;

        public void Answer(string choice)
        {
            if (choice != null && !Choices.Contains(choice))
            {
                throw new ArgumentException($"\"{choice}\" is not one of: {string.Join(", ", Choices)}");
            }
            Phone.Remove(this);
            _answer.TrySetResult(choice);
        }
    }

    public static class Phone
    {
        static readonly List<Dialog> Pending = new List<Dialog>();

        public static event Action<Uri> UriOpened;

        public static event Action QuitRequested;

        public static IPopupHost Popups { get; set; }

        public static IReadOnlyList<Dialog> Dialogs
        {
            get
            {
                lock (Pending)
                {
                    return Pending.ToList();
                }
            }
        }

        public static IReadOnlyList<Page> Screens => UiThread.Invoke<IReadOnlyList<Page>>(() =>
        {
            var screens = new List<Page>();
            if (Application.Current?.MainPage != null)
            {
                screens.Add(Application.Current.MainPage);
            }
            screens.AddRange(Popups?.Pages ?? Array.Empty<Page>());
            return screens;
        });

        public static Page TopScreen => Screens.LastOrDefault();

        public static IReadOnlyList<(Element Element, int Depth)> Walk(Element root) => UiThread.Invoke(() =>
        {
            var list = new List<(Element, int)>();
            Visit(root, 0, list);
            return list;
        });

        public static void Tap(Element element) => UiThread.Run(() =>
        {
            if (element is Page tab && tab.Parent is TabbedPage tabs)
            {
                CheckReachable(tabs);
                tabs.CurrentPage = tab;
                return;
            }
            CheckReachable(element);
            switch (element)
            {
                case Button button:
                    button.SendClicked();
                    return;
                case MenuItem menuItem:
                    menuItem.Activate();
                    return;
                case Switch @switch:
                    @switch.IsToggled = !@switch.IsToggled;
                    return;
                case SwitchCell switchCell:
                    switchCell.On = !switchCell.On;
                    return;
            }
            for (Element e = element; e != null; e = e.Parent)
            {
                if (e is View view && SendTaps(view))
                {
                    return;
                }
                if (e is Cell cell)
                {
                    if (cell is ViewCell viewCell && viewCell.View != null && SendTaps(viewCell.View))
                    {
                        return;
                    }
                    cell.SendTapped();
                    return;
                }
            }
            throw new InvalidOperationException($"Nothing happens when {element} is tapped.");

            // The view's tap gestures get the tap; false when it has none.
            bool SendTaps(View view)
            {
                List<TapGestureRecognizer> taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                taps.ForEach(g => g.SendTapped(view));
                return taps.Count > 0;
            }
        });

        public static void Type(Entry entry, string text) => UiThread.Run(() =>
        {
            CheckReachable(entry);
            entry.Text = text;
        });

        public static void Choose(Picker picker, string item) => UiThread.Run(() =>
        {
            CheckReachable(picker);
            int index = picker.Items.IndexOf(item);
            if (index < 0)
            {
                throw new ArgumentException($"\"{item}\" is not one of: {string.Join(", ", picker.Items)}");
            }
            picker.SelectedIndex = index;
        });

        public static bool PressBack() => UiThread.Invoke(() =>
        {
            if (Popups != null && Popups.Pages.Count > 0)
            {
                Popups.SendBackButtonPressed();
                return true;
            }
            return Application.Current?.MainPage?.SendBackButtonPressed() ?? false;
        });

        internal static Task<string> Show(Dialog dialog)
        {
            lock (Pending)
            {
                Pending.Add(dialog);
            }
            return dialog.Result;
        }

        internal static void Remove(Dialog dialog)
        {
            lock (Pending)
            {
                Pending.Remove(dialog);
            }
        }

        internal static void ReportUri(Uri uri) => UriOpened?.Invoke(uri);

        internal static void ReportQuit() => QuitRequested?.Invoke();

        static void Visit(Element element, int depth, List<(Element, int)> list)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            list.Add((element, depth));
            foreach (Element child in element.GetVisibleChildren().ToList())
            {
                Visit(child, depth + 1, list);
            }
        }

        // A user can only touch what is visible, enabled and on the top screen.
        static void CheckReachable(Element element)
        {
            Page screen = null;
            for (Element e = element; e != null; e = e.Parent)
            {
                if (e is VisualElement visual && (!visual.IsVisible || !visual.IsEnabled))
                {
                    throw new InvalidOperationException($"{element} can't be touched: {(visual.IsVisible ? "disabled" : "not visible")}.");
                }
                if (e is Page page)
                {
                    if (page.Parent is Page parent && parent.ShownPage != page)
                    {
                        throw new InvalidOperationException($"{element} can't be touched: its page is not shown.");
                    }
                    screen = page;
                }
            }
            if (screen != null && screen != TopScreen)
            {
                throw new InvalidOperationException($"{element} can't be touched: {TopScreen} is over it.");
            }
        }
    }
}
