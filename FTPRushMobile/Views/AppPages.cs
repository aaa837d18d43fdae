using System;
using System.Globalization;
using Xamarin.Forms;

namespace FTPRushMobile.Views
{
    /// <summary>
    /// A tab's navigation page; its root page's NavigationPage.TitleView is the title bar
    /// </summary>
    public class TitleViewNavigationPage : NavigationPage
    {
        public TitleViewNavigationPage(Page root) : base(root)
        {
        }
    }

    /// <summary>
    /// Android bottom tabs: keep every tab's title shown (the platform renderer does the work)
    /// </summary>
    public class NoShiftEffect : RoutingEffect
    {
        /// <summary>
        /// The id must match the platform effect's resolution group and export name, joined by a
        /// dot.
        /// </summary>
        public NoShiftEffect() : base("FTPRushMobile.NoShiftEffect")
        {
        }
    }

    /// <summary>
    /// Android bottom tabs: tint the tab icons (the platform renderer does the work)
    /// </summary>
    public class TintColorEffect : RoutingEffect
    {
        public TintColorEffect() : base("FTPRushMobile.TintColorEffect")
        {
        }
    }

    public class EnumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null stays null, and an enum shows as its member name.
            return value?.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The text must be a member name of targetType, or Enum.Parse throws.
            return Enum.Parse(targetType, (string)value);
        }
    }

    public class HelpPage : ContentPage { }
}
