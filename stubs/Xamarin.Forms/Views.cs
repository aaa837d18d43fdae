// Stand-in for Xamarin.Forms, written from FTPRushMobile's own uses: it keeps state and raises events, and draws nothing.
// The views, layouts, cells, lists and tables the pages use. Host hooks (what a user's touch does):
// Button.SendClicked, Cell.SendTapped, TapGestureRecognizer.SendTapped, MenuItem.Activate;
// Phone.Tap/Type/Choose call them. ListView.Rows are the rows made from ItemTemplate, each with its item as
// BindingContext; they are made when asked for, on the UI thread.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public class Label : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Label));
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Label), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Label), -1d);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }

        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

        public FontAttributes FontAttributes { get; set; }

        public LineBreakMode LineBreakMode { get; set; } = LineBreakMode.WordWrap;

        public Thickness Padding { get; set; }
    }

    public class Button : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Button));
        public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(Button));
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Button), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Button), -1d);

        public event EventHandler Clicked;

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public ImageSource ImageSource { get => (ImageSource)GetValue(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }

        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }

        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

        public ButtonContentLayout ContentLayout { get; set; }

        /// <summary>
        /// Command and CommandParameter are plain properties here, so a binding cannot set them. In
        /// Xamarin.Forms they are bindable, and Command.CanExecute also switches IsEnabled. Here
        /// CanExecute is only checked when the button is clicked, after Clicked has run.
        /// </summary>
        public ICommand Command { get; set; }

        public object CommandParameter { get; set; }

        // A user's click.
        public void SendClicked()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
            CommandRunner.Run(Command, CommandParameter);
        }

        public sealed class ButtonContentLayout
        {
            public ButtonContentLayout(ImagePosition position, double spacing)
            {
                Position = position;
                Spacing = spacing;
            }

            public enum ImagePosition
            {
                Left,
                Top,
                Right,
                Bottom,
            }

            public ImagePosition Position { get; }

            public double Spacing { get; }
        }
    }

    /// <summary>
    /// Unlike Xamarin.Forms, this Entry has no TextChanged or Completed event. Phone.Type only sets
    /// Text.
    /// </summary>
    public class Entry : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Entry), null, BindingMode.TwoWay);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Entry), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Entry), -1d);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }

        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

        public Color PlaceholderColor { get; set; } = Color.Default;

        public bool IsPassword { get; set; }

        public Keyboard Keyboard { get; set; } = Keyboard.Default;
    }

    public class Switch : View
    {
        public static readonly BindableProperty IsToggledProperty = BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(Switch), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((Switch)b).Toggled?.Invoke(b, new ToggledEventArgs((bool)n)));

        public event EventHandler<ToggledEventArgs> Toggled;

        public bool IsToggled { get => (bool)GetValue(IsToggledProperty); set => SetValue(IsToggledProperty, value); }
    }

    // Setting SelectedItem or SelectedIndex raises SelectedIndexChanged at once; Items.Clear() sets the index to -1.
    public class Picker : View
    {
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(Picker), -1, BindingMode.TwoWay,
            propertyChanged: OnSelectedIndexChanged, coerceValue: (b, v) => Math.Clamp((int)v, -1, ((Picker)b).Items.Count - 1));
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(Picker), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((Picker)b).SelectedIndex = ((Picker)b).Items.IndexOf(n as string));

        readonly ObservableCollection<string> _items = new ObservableCollection<string>();

        public Picker()
        {
            _items.CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Reset)
                {
                    SelectedIndex = -1;
                }
                else
                {
                    SelectedIndex = SelectedIndex;
                    SetValueCore(SelectedItemProperty, SelectedIndex >= 0 ? _items[SelectedIndex] : null, null);
                }
            };
        }

        public event EventHandler SelectedIndexChanged;

        public IList<string> Items => _items;

        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }

        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }

        static void OnSelectedIndexChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var picker = (Picker)bindable;
            int index = (int)newValue;
            picker.SetValueCore(SelectedItemProperty, index >= 0 ? picker._items[index] : null, null);
            picker.SelectedIndexChanged?.Invoke(picker, EventArgs.Empty);
        }
    }

    public class ProgressBar : View
    {
        public static readonly BindableProperty ProgressProperty = BindableProperty.Create(nameof(Progress), typeof(double), typeof(ProgressBar), 0d);

        public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    }

    public class Image : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(Image));

        public ImageSource Source { get => (ImageSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    }

    public class BoxView : View
    {
    }

    public class DatePicker : View
    {
        /// <summary>
        /// The default is read once, when the class is first used, so every picker starts on that
        /// day even after midnight. Xamarin.Forms creates the default, today, for each picker and
        /// also keeps Date within MinimumDate and MaximumDate, which are missing here.
        /// </summary>
        public static readonly BindableProperty DateProperty = BindableProperty.Create(nameof(Date), typeof(DateTime), typeof(DatePicker), DateTime.Today, BindingMode.TwoWay);

        public DateTime Date { get => (DateTime)GetValue(DateProperty); set => SetValue(DateProperty, value); }

        public Color TextColor { get; set; } = Color.Default;
    }

    public class TimePicker : View
    {
        public static readonly BindableProperty TimeProperty = BindableProperty.Create(nameof(Time), typeof(TimeSpan), typeof(TimePicker), TimeSpan.Zero, BindingMode.TwoWay);

        public TimeSpan Time { get => (TimeSpan)GetValue(TimeProperty); set => SetValue(TimeProperty, value); }

        public Color TextColor { get; set; } = Color.Default;
    }

    public abstract class Layout : View
    {
        public Thickness Padding { get; set; }
    }

    [ContentProperty("Children")]
    public abstract class Layout<T> : Layout where T : View
    {
        IList<T> _children;

        public IList<T> Children => _children ??= CreateChildren();

        public override IEnumerable<Element> GetVisibleChildren() => Children;

        internal virtual IList<T> CreateChildren() => new HookedCollection<T>(c => c.Parent = this, c => c.Parent = null);
    }

    public class StackLayout : Layout<View>
    {
        public StackOrientation Orientation { get; set; }

        public double Spacing { get; set; } = 6;
    }

    public interface IAbsoluteList<T> : IList<T> where T : View
    {
        void Add(T view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None);
    }

    public class AbsoluteLayout : Layout<View>
    {
        public new IAbsoluteList<View> Children => (IAbsoluteList<View>)base.Children;

        internal override IList<View> CreateChildren() => new AbsoluteList(this);

        sealed class AbsoluteList : HookedCollection<View>, IAbsoluteList<View>
        {
            internal AbsoluteList(AbsoluteLayout owner) : base(c => c.Parent = owner, c => c.Parent = null)
            {
            }

            // A view that is already a child keeps its place; bounds and flags are not kept (nothing is laid out here).
            public void Add(View view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None)
            {
                if (!Contains(view))
                {
                    Add(view);
                }
            }
        }
    }

    public sealed class ColumnDefinition
    {
        public GridLength Width { get; set; } = GridLength.Star;
    }

    public sealed class ColumnDefinitionCollection : List<ColumnDefinition>
    {
    }

    /// <summary>
    /// Row and Column are only stored, as nothing is laid out. Children has no Add(view, column,
    /// row) overload, unlike the grid list that Xamarin.Forms gives.
    /// </summary>
    public class Grid : Layout<View>
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);

        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new ColumnDefinitionCollection();

        public double ColumnSpacing { get; set; } = 6;

        public double RowSpacing { get; set; } = 6;
    }

    [ContentProperty("Content")]
    public class ContentView : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentView), null,
            propertyChanged: (b, o, n) => ((Element)b).Adopt((Element)o, (Element)n));

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        public override IEnumerable<Element> GetVisibleChildren() => Content == null ? Enumerable.Empty<Element>() : new[] { Content };
    }

    [ContentProperty("Content")]
    public class ScrollView : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ScrollView), null,
            propertyChanged: (b, o, n) => ((Element)b).Adopt((Element)o, (Element)n));

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        public override IEnumerable<Element> GetVisibleChildren() => Content == null ? Enumerable.Empty<Element>() : new[] { Content };
    }

    public class GestureRecognizer : Element
    {
    }

    /// <summary>
    /// Unlike Xamarin.Forms, there is no Command, CommandParameter or NumberOfTapsRequired here. A
    /// tap only raises Tapped, with the view as sender.
    /// </summary>
    public sealed class TapGestureRecognizer : GestureRecognizer
    {
        public event EventHandler Tapped;

        // A user's tap on the view the recognizer belongs to.
        public void SendTapped(View sender) => Tapped?.Invoke(sender, new TappedEventArgs());
    }

    /// <summary>
    /// Unlike Xamarin.Forms, this MenuItem has no Clicked event and its Command is not bindable.
    /// Activate only runs the Command, and does nothing when CanExecute is false.
    /// </summary>
    public class MenuItem : Element
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(MenuItem));

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public ICommand Command { get; set; }

        public object CommandParameter { get; set; }

        // A user's tap on the menu item.
        public void Activate() => CommandRunner.Run(Command, CommandParameter);

        public override string ToString() => "MenuItem " + Text;
    }

    // What a touch does after its event: the element's Command runs, when it has one that can execute.
    static class CommandRunner
    {
        internal static void Run(ICommand command, object parameter)
        {
            if (command != null && command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }
    }

    public class DataTemplate
    {
        readonly Func<object> _loadTemplate;

        public DataTemplate(Func<object> loadTemplate)
        {
            _loadTemplate = loadTemplate;
        }

        public DataTemplate(Type type) : this(() => Activator.CreateInstance(type))
        {
        }

        public object CreateContent() => _loadTemplate();
    }

    public abstract class Cell : Element
    {
        public event EventHandler Tapped;

        // A user's tap on the cell.
        public void SendTapped() => Tapped?.Invoke(this, EventArgs.Empty);
    }

    public class TextCell : Cell
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TextCell));
        public static readonly BindableProperty DetailProperty = BindableProperty.Create(nameof(Detail), typeof(string), typeof(TextCell));

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public string Detail { get => (string)GetValue(DetailProperty); set => SetValue(DetailProperty, value); }
    }

    public class SwitchCell : Cell
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SwitchCell));
        public static readonly BindableProperty OnProperty = BindableProperty.Create(nameof(On), typeof(bool), typeof(SwitchCell), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((SwitchCell)b).OnChanged?.Invoke(b, new ToggledEventArgs((bool)n)));

        public event EventHandler<ToggledEventArgs> OnChanged;

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public bool On { get => (bool)GetValue(OnProperty); set => SetValue(OnProperty, value); }
    }

    [ContentProperty("View")]
    public class ViewCell : Cell
    {
        View _view;

        public View View
        {
            get => _view;
            set
            {
                Adopt(_view, value);
                _view = value;
            }
        }

        public override IEnumerable<Element> GetVisibleChildren() => _view == null ? Enumerable.Empty<Element>() : new[] { _view };
    }

    /// <summary>
    /// Unlike Xamarin.Forms, this ListView has no SelectedItem and raises no ItemTapped or
    /// ItemSelected, so tapping a row only raises that cell's Tapped. IsRefreshing is only stored,
    /// and there is no Refreshing event or RefreshCommand for pull to refresh.
    /// </summary>
    public class ListView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ListView), null,
            propertyChanged: (b, o, n) => ((ListView)b).OnItemsSourceChanged((IEnumerable)o, (IEnumerable)n));
        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(ListView), false, BindingMode.TwoWay);

        List<Cell> _rows = new List<Cell>();
        volatile bool _stale = true;
        DataTemplate _itemTemplate;

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

        public bool IsRefreshing { get => (bool)GetValue(IsRefreshingProperty); set => SetValue(IsRefreshingProperty, value); }

        public DataTemplate ItemTemplate
        {
            get => _itemTemplate;
            set
            {
                _itemTemplate = value;
                Discard(_rows);
                _rows = new List<Cell>();
                _stale = true;
            }
        }

        public ListViewSelectionMode SelectionMode { get; set; } = ListViewSelectionMode.Single;

        public bool HasUnevenRows { get; set; }

        public bool IsPullToRefreshEnabled { get; set; }

        public SeparatorVisibility SeparatorVisibility { get; set; }

        // One row per item, made from ItemTemplate with the item as BindingContext (a TextCell of the item's text
        // when there is no template). Rows of items still in the list are kept.
        public IReadOnlyList<Cell> Rows
        {
            get
            {
                if (_stale)
                {
                    Realize();
                }
                return _rows;
            }
        }

        public override IEnumerable<Element> GetVisibleChildren() => Rows;

        void OnItemsSourceChanged(IEnumerable oldSource, IEnumerable newSource)
        {
            if (oldSource is INotifyCollectionChanged oldList)
            {
                oldList.CollectionChanged -= OnCollectionChanged;
            }
            if (newSource is INotifyCollectionChanged newList)
            {
                newList.CollectionChanged += OnCollectionChanged;
            }
            _stale = true;
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => _stale = true;

        void Realize()
        {
            _stale = false;
            object[] items = Array.Empty<object>();
            for (int attempt = 0; ItemsSource != null; attempt++)
            {
                try
                {
                    items = ItemsSource.Cast<object>().ToArray();
                    break;
                }
                catch (InvalidOperationException) when (attempt < 5)
                {
                    // The list changed on another thread while being read; read it again.
                }
            }
            var old = new Dictionary<object, Cell>(ReferenceEqualityComparer.Instance);
            foreach (Cell row in _rows)
            {
                if (row.BindingContext != null)
                {
                    old.TryAdd(row.BindingContext, row);
                }
            }
            var rows = new List<Cell>();
            foreach (object item in items)
            {
                rows.Add(item != null && old.Remove(item, out Cell kept) ? kept : MakeRow(item));
            }
            Discard(_rows.Except(rows));
            _rows = rows;
        }

        Cell MakeRow(object item)
        {
            Cell cell = _itemTemplate == null
                ? new TextCell { Text = item?.ToString() }
                : _itemTemplate.CreateContent() as Cell ?? throw new InvalidOperationException("A ListView's ItemTemplate must make a Cell.");
            cell.BindingContext = item;
            cell.Parent = this;
            return cell;
        }

        static void Discard(IEnumerable<Cell> rows)
        {
            foreach (Cell row in rows.ToList())
            {
                row.Parent = null;
                row.BindingContext = null;
            }
        }
    }

    [ContentProperty("Root")]
    public class TableView : View
    {
        TableRoot _root;

        public TableRoot Root
        {
            get => _root;
            set
            {
                Adopt(_root, value);
                _root = value;
            }
        }

        public TableIntent Intent { get; set; } = TableIntent.Data;

        public override IEnumerable<Element> GetVisibleChildren() => _root == null ? Enumerable.Empty<Element>() : new[] { _root };
    }

    public abstract class TableSectionBase : Element
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(TableSectionBase));

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

        public Color TextColor { get; set; } = Color.Default;
    }

    /// <summary>
    /// Xamarin.Forms makes a section an IList&lt;T&gt; that raises CollectionChanged. Here a
    /// section's items can only be added and read, so a cell cannot be inserted, removed or
    /// replaced, and nothing is told of an Add.
    /// </summary>
    public abstract class TableSectionBase<T> : TableSectionBase, IEnumerable<T> where T : Element
    {
        readonly List<T> _items = new List<T>();

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public void Add(T item)
        {
            _items.Add(item);
            item.Parent = this;
        }

        public override IEnumerable<Element> GetVisibleChildren() => _items;

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class TableRoot : TableSectionBase<TableSection>
    {
    }

    public sealed class TableSection : TableSectionBase<Cell>
    {
    }
}
