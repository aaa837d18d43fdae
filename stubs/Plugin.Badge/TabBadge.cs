// Stand-in for Plugin.Badge, written from FTPRushMobile's own uses: it keeps state and raises events, and draws nothing.
// The badge text of a tab: an attached property of the tab's page (bound to a count in the pages' XAML).
using Xamarin.Forms;

namespace Plugin.Badge.Abstractions
{
    public static class TabBadge
    {
        public static readonly BindableProperty BadgeTextProperty = BindableProperty.CreateAttached("BadgeText", typeof(string), typeof(TabBadge), default(string));

        public static string GetBadgeText(BindableObject view) => (string)view.GetValue(BadgeTextProperty);

        public static void SetBadgeText(BindableObject view, string value) => view.SetValue(BadgeTextProperty, value);
    }
}
