// Stand-in for Xamarin.Forms, written from FTPRushMobile's own uses: it keeps state and raises events, and draws nothing.
// Pages and the application. A page gets OnAppearing when it comes to the top of what is shown (the app started,
// pushed on a navigation page, its tab selected) and OnDisappearing when it leaves it. DisplayActionSheet waits for
// the answer the host gives (Phone.Dialogs, Dialog.Answer).
// Application.Properties are kept in a file in Application.PropertiesFolder, which the host sets; the host starts
// the app and sends it to sleep with SendStart/SendSleep.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        Task PushAsync(Page page);
    }

    public class Page : VisualElement
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page));
        public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(Page));

        bool _appeared;

        public Page()
        {
            Navigation = new PageNavigation(this);
        }

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

        public ImageSource IconImageSource { get => (ImageSource)GetValue(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }

        public INavigation Navigation { get; }

        // The page shown inside this one (a navigation page's top page, a tabbed page's current tab).
        internal virtual Page ShownPage => null;

        internal bool HasAppeared => _appeared;

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            return Phone.Show(new Dialog(title, cancel, destruction, buttons ?? Array.Empty<string>()));
        }

        // The back key: true when the page handled it.
        public bool SendBackButtonPressed() => OnBackButtonPressed();

        public void SendAppearing()
        {
            if (_appeared)
            {
                return;
            }
            _appeared = true;
            OnAppearing();
            ShownPage?.SendAppearing();
        }

        public void SendDisappearing()
        {
            if (!_appeared)
            {
                return;
            }
            ShownPage?.SendDisappearing();
            _appeared = false;
            OnDisappearing();
        }

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        protected virtual bool OnBackButtonPressed() => ShownPage?.SendBackButtonPressed() ?? false;

        // Pushes go to the navigation page the page is in.
        sealed class PageNavigation : INavigation
        {
            readonly Page _owner;

            internal PageNavigation(Page owner)
            {
                _owner = owner;
            }

            NavigationPage Host
            {
                get
                {
                    for (Element e = _owner; e != null; e = e.Parent)
                    {
                        if (e is NavigationPage navigationPage)
                        {
                            return navigationPage;
                        }
                    }
                    return null;
                }
            }

            public Task PushAsync(Page page)
            {
                return Host?.PushAsync(page) ?? Task.FromException(new InvalidOperationException("PushAsync is not supported outside a NavigationPage."));
            }
        }
    }

    [ContentProperty("Content")]
    public class ContentPage : Page
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), null,
            propertyChanged: (b, o, n) => ((Element)b).Adopt((Element)o, (Element)n));

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        public override IEnumerable<Element> GetVisibleChildren() => Content == null ? Enumerable.Empty<Element>() : new[] { Content };
    }

    public class NavigationPage : Page
    {
        public static readonly BindableProperty TitleViewProperty = BindableProperty.CreateAttached("TitleView", typeof(View), typeof(NavigationPage), null,
            propertyChanged: (b, o, n) => ((Element)b).Adopt((Element)o, (Element)n));
        public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(NavigationPage), true);

        readonly List<Page> _stack = new List<Page>();

        public NavigationPage()
        {
        }

        public NavigationPage(Page root)
        {
            Add(root);
        }

        public Page RootPage => _stack.FirstOrDefault();

        public Page CurrentPage => _stack.LastOrDefault();

        internal override Page ShownPage => CurrentPage;

        public static View GetTitleView(BindableObject bindable) => (View)bindable.GetValue(TitleViewProperty);

        public static bool GetHasNavigationBar(BindableObject page) => (bool)page.GetValue(HasNavigationBarProperty);

        public Task PushAsync(Page page) => PushAsync(page, true);

        /// <summary>
        /// The animated flag is ignored: the page goes on the stack at once with no transition,
        /// where Xamarin.Forms animates the push when the flag is true.
        /// </summary>
        public Task PushAsync(Page page, bool animated) => UiThread.RunAsync(() => Add(page));

        public Task<Page> PopAsync() => PopAsync(true);

        /// <summary>
        /// The animated flag is ignored here too; the page leaves the stack at once.
        /// </summary>
        public async Task<Page> PopAsync(bool animated)
        {
            Page popped = null;
            await UiThread.RunAsync(() =>
            {
                if (_stack.Count < 2)
                {
                    throw new InvalidOperationException("The root page can't be popped.");
                }
                popped = CurrentPage;
                popped.SendDisappearing();
                _stack.Remove(popped);
                popped.Parent = null;
                if (HasAppeared)
                {
                    CurrentPage.SendAppearing();
                }
            });
            return popped;
        }

        // The navigation bar shows the top page's TitleView (when it has one and the bar is on), then the page.
        public override IEnumerable<Element> GetVisibleChildren()
        {
            Page top = CurrentPage;
            if (top == null)
            {
                yield break;
            }
            if (GetHasNavigationBar(top) && GetTitleView(top) is View titleView)
            {
                yield return titleView;
            }
            yield return top;
        }

        protected override bool OnBackButtonPressed()
        {
            if (base.OnBackButtonPressed())
            {
                return true;
            }
            if (_stack.Count > 1)
            {
                _ = PopAsync();
                return true;
            }
            return false;
        }

        void Add(Page page)
        {
            if (HasAppeared)
            {
                CurrentPage?.SendDisappearing();
            }
            _stack.Add(page);
            page.Parent = this;
            if (HasAppeared)
            {
                page.SendAppearing();
            }
        }
    }

    [ContentProperty("Children")]
    public class TabbedPage : Page, IElementConfiguration<TabbedPage>
    {
        readonly IList<Page> _children;
        Page _current;

        public TabbedPage()
        {
            _children = new HookedCollection<Page>(OnChildAdded, OnChildRemoved);
        }

        public event EventHandler CurrentPageChanged;

        public IList<Page> Children => _children;

        public Page CurrentPage
        {
            get => _current;
            set
            {
                if (_current == value)
                {
                    return;
                }
                if (value != null && !_children.Contains(value))
                {
                    throw new ArgumentException("The page is not a child of this TabbedPage.");
                }
                if (HasAppeared)
                {
                    _current?.SendDisappearing();
                }
                _current = value;
                OnPropertyChanged();
                CurrentPageChanged?.Invoke(this, EventArgs.Empty);
                if (HasAppeared)
                {
                    _current?.SendAppearing();
                }
            }
        }

        /// <summary>
        /// A plain property in this stub, not a BindableProperty as in Xamarin.Forms, so bindings,
        /// styles and triggers cannot set it.
        /// </summary>
        public Color BarBackgroundColor { get; set; } = Color.Default;

        internal override Page ShownPage => _current;

        // The tab bar is read from Children (titles, icons); only the current tab's page is shown.
        public override IEnumerable<Element> GetVisibleChildren() => _current == null ? Enumerable.Empty<Element>() : new[] { _current };

        public IPlatformElementConfiguration<T, TabbedPage> On<T>() where T : IConfigPlatform => new PlatformConfiguration<T, TabbedPage>(this);

        void OnChildAdded(Page page)
        {
            page.Parent = this;
            if (_current == null)
            {
                CurrentPage = page;
            }
        }

        void OnChildRemoved(Page page)
        {
            page.Parent = null;
            if (_current == page)
            {
                CurrentPage = _children.FirstOrDefault();
            }
        }
    }

    public class Application : Element
    {
        const string PropertiesFile = "ApplicationProperties.json";

        Page _mainPage;
        Dictionary<string, object> _properties;
        bool _started;

        public Application()
        {
            Current = this;
        }

        public static Application Current { get; set; }

        // Where Properties are kept; the host sets it.
        public static string PropertiesFolder { get; set; } = AppContext.BaseDirectory;

        public Page MainPage
        {
            get => _mainPage;
            set
            {
                if (_mainPage == value)
                {
                    return;
                }
                _mainPage?.SendDisappearing();
                Adopt(_mainPage, value);
                _mainPage = value;
                OnPropertyChanged();
                if (_started)
                {
                    value?.SendAppearing();
                }
            }
        }

        public IDictionary<string, object> Properties => _properties ??= LoadProperties();

        /// <summary>
        /// Writes the file synchronously and hands back an already completed task; only
        /// IConvertible values come back with their type when loaded.
        /// </summary>
        public Task SavePropertiesAsync()
        {
            var stored = Properties.ToDictionary(p => p.Key, p => p.Value == null ? null : new[]
            {
                p.Value.GetType().FullName,
                Convert.ToString(p.Value, CultureInfo.InvariantCulture),
            });
            Directory.CreateDirectory(PropertiesFolder);
            File.WriteAllText(Path.Combine(PropertiesFolder, PropertiesFile), JsonSerializer.Serialize(stored));
            return Task.CompletedTask;
        }

        // The app comes to the front for the first time.
        public void SendStart()
        {
            _started = true;
            OnStart();
            MainPage?.SendAppearing();
        }

        // The app goes to the background: Properties are saved.
        public void SendSleep()
        {
            OnSleep();
            SavePropertiesAsync();
        }

        // The app asks to end: the host hears of it through Phone.QuitRequested.
        public void Quit() => Phone.ReportQuit();

        protected virtual void OnStart()
        {
        }

        protected virtual void OnSleep()
        {
        }

        /// <summary>
        /// Nothing in this stub ever calls OnResume, unlike Xamarin.Forms, which calls it when the
        /// app comes back from the background.
        /// </summary>
        protected virtual void OnResume()
        {
        }

        // Values keep their type when it is a string, a number, a bool or a date; others come back as their text.
        static Dictionary<string, object> LoadProperties()
        {
            string file = Path.Combine(PropertiesFolder, PropertiesFile);
            var properties = new Dictionary<string, object>();
            if (!File.Exists(file))
            {
                return properties;
            }
            var stored = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(file));
            foreach (KeyValuePair<string, string[]> entry in stored)
            {
                Type type = entry.Value == null ? null : Type.GetType(entry.Value[0]);
                properties[entry.Key] = entry.Value == null ? null
                    : type != null && typeof(IConvertible).IsAssignableFrom(type) ? Convert.ChangeType(entry.Value[1], type, CultureInfo.InvariantCulture)
                    : entry.Value[1];
            }
            return properties;
        }
    }
}
