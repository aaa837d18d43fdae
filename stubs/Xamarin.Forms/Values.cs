// Stand-in for Xamarin.Forms, written from FTPRushMobile's own uses: it keeps state and raises events, and draws nothing.
// Plain values (Color, Thickness, LayoutOptions, Rectangle, GridLength, Keyboard, ImageSource), the enums the
// XAML names, Command, OnIdiom (a phone's value), event argument types and Device (platform, UI thread,
// InvokeOnMainThreadAsync, OpenUri, which Phone.UriOpened reports to the host).
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
    /// <summary>
    /// Components are stored as given, so values outside 0..1 are kept and reach ToString
    /// unchanged, whereas Xamarin.Forms clamps each component to 0..1 when a Color is made.
    /// </summary>
    public readonly record struct Color(double R, double G, double B, double A)
    {
        public Color(double r, double g, double b) : this(r, g, b, 1)
        {
        }

        public static Color Default { get; } = new Color(-1, -1, -1, -1);

        public static Color Accent { get; } = FromHex("#FF0078D7");

        public static readonly Color Black = new Color(0, 0, 0);
        public static readonly Color White = new Color(1, 1, 1);
        public static readonly Color Gray = FromHex("#808080");
        public static readonly Color Transparent = new Color(1, 1, 1, 0);

        // "#RGB", "#ARGB", "#RRGGBB" or "#AARRGGBB"; the '#' may be left out.
        public static Color FromHex(string hex)
        {
            string h = hex.TrimStart('#');
            if (h.Length == 3 || h.Length == 4)
            {
                h = string.Concat(Array.ConvertAll(h.ToCharArray(), c => new string(c, 2)));
            }
            // A digit count other than 3, 4, 6 or 8 is still parsed here ("#12345" becomes an
            // opaque colour from its low 24 bits), and digits that aren't hex throw, whereas
            // Xamarin.Forms' FromHex gives Color.Default for a length it doesn't support.
            uint v = uint.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            double a = h.Length == 8 ? (v >> 24) / 255.0 : 1;
            return new Color(((v >> 16) & 0xFF) / 255.0, ((v >> 8) & 0xFF) / 255.0, (v & 0xFF) / 255.0, a);
        }

        public override string ToString()
        {
            // Gives "#AARRGGBB" (opaque white is "#FFFFFFFF") or "Default", unlike Xamarin.Forms,
            // whose Color.ToString lists the components by name.
            return this == Default ? "Default" : string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", (int)(A * 255), (int)(R * 255), (int)(G * 255), (int)(B * 255));
        }
    }

    public readonly record struct Thickness(double Left, double Top, double Right, double Bottom)
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize)
        {
        }

        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize)
        {
        }
    }

    public enum LayoutAlignment
    {
        Start,
        Center,
        End,
        Fill,
    }

    public readonly record struct LayoutOptions(LayoutAlignment Alignment, bool Expands)
    {
        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
    }

    public readonly record struct Rectangle(double X, double Y, double Width, double Height);

    public enum GridUnitType
    {
        Absolute,
        Star,
        Auto,
    }

    public readonly record struct GridLength(double Value, GridUnitType GridUnitType)
    {
        public GridLength(double value) : this(value, GridUnitType.Absolute)
        {
        }

        public static GridLength Auto { get; } = new GridLength(1, GridUnitType.Auto);

        public static GridLength Star { get; } = new GridLength(1, GridUnitType.Star);
    }

    public sealed class Keyboard
    {
        readonly string _name;

        Keyboard(string name)
        {
            _name = name;
        }

        public static Keyboard Default { get; } = new Keyboard("Default");

        public static Keyboard Numeric { get; } = new Keyboard("Numeric");

        public static Keyboard Url { get; } = new Keyboard("Url");

        public override string ToString() => _name;
    }

    public abstract class ImageSource
    {
        // True when there is nothing to show (a resource that isn't there).
        public virtual bool IsEmpty => false;

        public static ImageSource FromFile(string file) => new FileImageSource { File = file };

        // A missing resource gives an empty image, not an error.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ImageSource FromResource(string resource, Assembly sourceAssembly = null)
        {
            return new StreamImageSource(resource, sourceAssembly ?? Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// Every string becomes a FileImageSource here, URLs included, whereas Xamarin.Forms turns
        /// an absolute URI whose scheme isn't file into a UriImageSource.
        /// </summary>
        public static implicit operator ImageSource(string source) => FromFile(source);
    }

    public sealed class FileImageSource : ImageSource
    {
        public string File { get; set; }

        public override string ToString() => "file:" + File;
    }

    public sealed class StreamImageSource : ImageSource
    {
        readonly Assembly _assembly;

        internal StreamImageSource(string resourceId, Assembly assembly)
        {
            ResourceId = resourceId;
            _assembly = assembly;
        }

        public string ResourceId { get; }

        public override bool IsEmpty => _assembly.GetManifestResourceInfo(ResourceId) == null;

        public override string ToString() => "resource:" + ResourceId + (IsEmpty ? " (missing)" : "");
    }

    [Flags]
    public enum FontAttributes
    {
        None = 0,
        Bold = 1,
        Italic = 2,
    }

    public enum LineBreakMode
    {
        NoWrap,
        WordWrap,
        CharacterWrap,
        HeadTruncation,
        TailTruncation,
        MiddleTruncation,
    }

    public enum StackOrientation
    {
        Vertical,
        Horizontal,
    }

    public enum SeparatorVisibility
    {
        Default,
        None,
    }

    public enum ListViewSelectionMode
    {
        None,
        Single,
    }

    public enum TableIntent
    {
        Menu,
        Settings,
        Form,
        Data,
    }

    [Flags]
    public enum AbsoluteLayoutFlags
    {
        None = 0,
        XProportional = 1,
        YProportional = 2,
        WidthProportional = 4,
        HeightProportional = 8,
        PositionProportional = XProportional | YProportional,
        SizeProportional = WidthProportional | HeightProportional,
        All = PositionProportional | SizeProportional,
    }

    public class Command : ICommand
    {
        readonly Action<object> _execute;
        readonly Func<object, bool> _canExecute;

        public Command(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public Command(Action execute, Func<bool> canExecute = null)
            : this(o => execute(), canExecute == null ? null : o => canExecute())
        {
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }
        }

        // Nothing raises it: CanExecute is asked each time the command would run.
        public event EventHandler CanExecuteChanged
        {
            add
            {
            }
            remove
            {
            }
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => _execute(parameter);
    }

    public sealed class Command<T> : Command
    {
        /// <summary>
        /// Neither argument is checked for null here, and a parameter that isn't a T (null for a
        /// value-type T included) throws from the cast. Xamarin.Forms' Command&lt;T&gt; throws
        /// ArgumentNullException for a null execute, and for such a parameter it skips Execute and
        /// answers false from CanExecute.
        /// </summary>
        public Command(Action<T> execute, Func<T, bool> canExecute = null)
            : base(o => execute((T)o), canExecute == null ? null : o => canExecute((T)o))
        {
        }
    }

    // The app runs as on a phone: the XAML loader uses Phone.
    public class OnIdiom<T>
    {
        public T Phone { get; set; }

        public T Tablet { get; set; }

        public static implicit operator T(OnIdiom<T> onIdiom) => onIdiom.Phone;
    }

    public class ToggledEventArgs : EventArgs
    {
        public ToggledEventArgs(bool value)
        {
            Value = value;
        }

        public bool Value { get; }
    }

    public class DateChangedEventArgs : EventArgs
    {
    }

    public class TappedEventArgs : EventArgs
    {
    }

    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";

        // The host sets the platform the app believes it runs on.
        public static string RuntimePlatform { get; set; } = Android;

        public static void BeginInvokeOnMainThread(Action action) => UiThread.Post(action);

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => InvokeOnMainThreadAsync(async () =>
        {
            await funcTask();
            return true;
        });

        // Runs the function on the UI thread (at once when already there); the task ends with the function's task.
        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            if (UiThread.IsCurrent)
            {
                return funcTask();
            }
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            UiThread.Post(async () =>
            {
                try
                {
                    tcs.SetResult(await funcTask());
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });
            return tcs.Task;
        }

        // Nothing is opened here: the host hears of it through Phone.UriOpened.
        public static void OpenUri(Uri uri) => Phone.ReportUri(uri);
    }
}
