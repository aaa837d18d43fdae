// Stand-in for Rg.Plugins.Popup, written from FTPRushMobile's own uses: it keeps state and raises events, and draws nothing.
// A popup: a content page shown over the app by PopupNavigation. The host presses back with Phone.PressBack() (it
// closes unless its OnBackButtonPressed returns true). CloseWhenBackgroundIsClicked is only kept: nothing here taps
// beside a popup.
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty =
            BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

        public bool CloseWhenBackgroundIsClicked
        {
            get => (bool)GetValue(CloseWhenBackgroundIsClickedProperty);
            set => SetValue(CloseWhenBackgroundIsClickedProperty, value);
        }
    }
}
