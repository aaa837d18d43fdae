// Stand-in for Rg.Plugins.Popup, written from FTPRushMobile's own uses: it keeps state and raises events, and draws nothing.
// PushPopupAsync on a page's Navigation: the popup goes onto PopupNavigation's stack. The Animations namespace is
// named by the app's `using` lines and XAML namespace declarations only; no animation is played here.
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Extensions
{
    public static class NavigationExtension
    {
        public static Task PushPopupAsync(this INavigation sender, PopupPage page, bool animate = true)
        {
            return PopupNavigation.Instance.PushAsync(page, animate);
        }
    }
}

namespace Rg.Plugins.Popup.Animations
{
    public class ScaleAnimation
    {
    }
}
