// Stand-in for Xamarin.Forms, written from FTPRushMobile's own uses: it keeps state and raises events, and draws nothing.
// Platform-specifics: TabbedPage.On<Android>() and the Android tab bar settings, kept as attached values.
namespace Xamarin.Forms
{
    public interface IConfigPlatform
    {
    }

    public interface IConfigElement<out T> where T : Element
    {
        T Element { get; }
    }

    public interface IPlatformElementConfiguration<out TConsumer, out TElement> : IConfigElement<TElement>
        where TConsumer : IConfigPlatform
        where TElement : Element
    {
    }

    public interface IElementConfiguration<out TElement> where TElement : Element
    {
        IPlatformElementConfiguration<T, TElement> On<T>() where T : IConfigPlatform;
    }

    sealed class PlatformConfiguration<TConsumer, TElement> : IPlatformElementConfiguration<TConsumer, TElement>
        where TConsumer : IConfigPlatform
        where TElement : Element
    {
        internal PlatformConfiguration(TElement element)
        {
            Element = element;
        }

        public TElement Element { get; }
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    public sealed class Android : IConfigPlatform
    {
    }
}

namespace Xamarin.Forms.PlatformConfiguration.AndroidSpecific
{
    using FormsElement = Xamarin.Forms.TabbedPage;

    public enum ToolbarPlacement
    {
        Default,
        Top,
        Bottom,
    }

    public static class TabbedPage
    {
        public static readonly BindableProperty ToolbarPlacementProperty = BindableProperty.CreateAttached("ToolbarPlacement", typeof(ToolbarPlacement), typeof(TabbedPage), ToolbarPlacement.Default);
        public static readonly BindableProperty BarItemColorProperty = BindableProperty.CreateAttached("BarItemColor", typeof(Color), typeof(TabbedPage), Color.Default);
        public static readonly BindableProperty BarSelectedItemColorProperty = BindableProperty.CreateAttached("BarSelectedItemColor", typeof(Color), typeof(TabbedPage), Color.Default);

        public static IPlatformElementConfiguration<Android, FormsElement> SetToolbarPlacement(this IPlatformElementConfiguration<Android, FormsElement> config, ToolbarPlacement value)
        {
            config.Element.SetValue(ToolbarPlacementProperty, value);
            return config;
        }

        public static IPlatformElementConfiguration<Android, FormsElement> SetBarItemColor(this IPlatformElementConfiguration<Android, FormsElement> config, Color value)
        {
            config.Element.SetValue(BarItemColorProperty, value);
            return config;
        }

        public static IPlatformElementConfiguration<Android, FormsElement> SetBarSelectedItemColor(this IPlatformElementConfiguration<Android, FormsElement> config, Color value)
        {
            config.Element.SetValue(BarSelectedItemColorProperty, value);
            return config;
        }
    }
}
