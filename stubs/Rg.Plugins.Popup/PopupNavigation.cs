// Stand-in for Rg.Plugins.Popup, written from FTPRushMobile's own uses: it keeps state and raises events, and draws nothing.
// The popup stack over the app. A pushed popup gets OnAppearing, a removed one OnDisappearing. The work is done on
// the UI thread; the returned task ends when it is done (at once when called on the UI thread). Popping an empty
// stack, or pushing a popup that is already there, gives a failed task. The instance registers itself as
// Phone.Popups, so the host sees the popups and sends them the back key.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    public sealed class PopupNavigation : IPopupHost
    {
        static readonly Lazy<PopupNavigation> Lazy = new Lazy<PopupNavigation>(() => new PopupNavigation());

        readonly List<PopupPage> _stack = new List<PopupPage>();

        PopupNavigation()
        {
            Phone.Popups = this;
        }

        public static PopupNavigation Instance => Lazy.Value;

        public IReadOnlyList<PopupPage> PopupStack => _stack.AsReadOnly();

        IReadOnlyList<Page> IPopupHost.Pages => _stack.ToArray();

        public Task PushAsync(PopupPage page, bool animate = true) => UiThread.RunAsync(() =>
        {
            if (_stack.Contains(page))
            {
                throw new InvalidOperationException("The page has been pushed already. Pop or remove the page before pushing it again.");
            }
            _stack.Add(page);
            page.Parent = Application.Current;
            page.SendAppearing();
        });

        public Task PopAsync(bool animate = true) => UiThread.RunAsync(() =>
        {
            if (_stack.Count == 0)
            {
                throw new InvalidOperationException("No Page in PopupStack");
            }
            Remove(_stack[_stack.Count - 1]);
        });

        public Task RemovePageAsync(PopupPage page, bool animate = true) => UiThread.RunAsync(() =>
        {
            if (!_stack.Contains(page))
            {
                throw new InvalidOperationException("The page is not in the PopupStack.");
            }
            Remove(page);
        });

        void IPopupHost.SendBackButtonPressed()
        {
            PopupPage top = _stack[_stack.Count - 1];
            if (!top.SendBackButtonPressed())
            {
                _ = RemovePageAsync(top);
            }
        }

        void Remove(PopupPage page)
        {
            _stack.Remove(page);
            page.SendDisappearing();
            page.Parent = null;
        }
    }
}
