// Stand-in for Xamarin.Forms, written from FTPRushMobile's own uses: it keeps state and raises events, and draws nothing.
// Bindable properties and {Binding}: values with defaults and change callbacks, PropertyChanged, BindingContext
// (inherited down the element tree by Element), bindings with a dotted path or ".", Mode (OneWay, TwoWay writes the
// view's value back to the source), Converter and ConverterParameter, Source, StringFormat. A source's
// PropertyChanged re-evaluates the binding; when it comes from another thread the update is posted to the UI thread.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
    public enum BindingMode
    {
        Default,
        TwoWay,
        OneWay,
        OneWayToSource,
        OneTime,
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public sealed class BindableProperty
    {
        public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);

        public delegate object CoerceValueDelegate(BindableObject bindable, object value);

        BindableProperty(string name, Type returnType, Type declaringType, object defaultValue, BindingMode mode,
            BindingPropertyChangedDelegate changed, CoerceValueDelegate coerce)
        {
            PropertyName = name;
            ReturnType = returnType;
            DeclaringType = declaringType;
            DefaultValue = defaultValue ?? (returnType.IsValueType ? Activator.CreateInstance(returnType) : null);
            DefaultBindingMode = mode == BindingMode.Default ? BindingMode.OneWay : mode;
            Changed = changed;
            Coerce = coerce;
        }

        public string PropertyName { get; }

        public Type ReturnType { get; }

        public Type DeclaringType { get; }

        public object DefaultValue { get; }

        public BindingMode DefaultBindingMode { get; }

        internal BindingPropertyChangedDelegate Changed { get; }

        internal CoerceValueDelegate Coerce { get; }

        /// <summary>
        /// Unlike Xamarin.Forms, there are no validateValue, propertyChanging or
        /// defaultValueCreator parameters, so a validator never refuses a value and no
        /// PropertyChanging callback is raised.
        /// </summary>
        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate propertyChanged = null,
            CoerceValueDelegate coerceValue = null)
        {
            return new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, propertyChanged, coerceValue);
        }

        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue,
            BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate propertyChanged = null,
            CoerceValueDelegate coerceValue = null)
        {
            return Create(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, propertyChanged, coerceValue);
        }

        public override string ToString() => DeclaringType.Name + "." + PropertyName;
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        readonly Dictionary<BindableProperty, object> _values = new Dictionary<BindableProperty, object>();
        readonly Dictionary<BindableProperty, BindingExpression> _bindings = new Dictionary<BindableProperty, BindingExpression>();
        object _context;
        bool _contextIsLocal;

        public event PropertyChangedEventHandler PropertyChanged;

        public object BindingContext
        {
            get => _context;
            set
            {
                _contextIsLocal = true;
                ApplyContext(value);
            }
        }

        public object GetValue(BindableProperty property)
        {
            return _values.TryGetValue(property, out object value) ? value : property.DefaultValue;
        }

        // A value set from code replaces a one-way binding of that property; a two-way binding stays.
        public void SetValue(BindableProperty property, object value)
        {
            if (_bindings.TryGetValue(property, out BindingExpression binding) && !binding.WritesBack)
            {
                RemoveBinding(property);
            }
            SetValueCore(property, value, null);
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            RemoveBinding(targetProperty);
            var expression = new BindingExpression(this, targetProperty, (Binding)binding);
            _bindings[targetProperty] = expression;
            expression.Apply();
        }

        public void RemoveBinding(BindableProperty property)
        {
            if (_bindings.Remove(property, out BindingExpression expression))
            {
                expression.Detach();
            }
        }

        protected virtual void OnBindingContextChanged()
        {
            OnPropertyChanged(nameof(BindingContext));
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        internal void InheritContext(object value)
        {
            if (!_contextIsLocal)
            {
                ApplyContext(value);
            }
        }

        void ApplyContext(object value)
        {
            if (ReferenceEquals(_context, value))
            {
                return;
            }
            _context = value;
            foreach (BindingExpression expression in _bindings.Values.ToList())
            {
                if (expression.UsesContext)
                {
                    expression.Apply();
                }
            }
            OnBindingContextChanged();
        }

        internal void SetValueCore(BindableProperty property, object value, BindingExpression from)
        {
            // Xamarin.Forms' SetValue throws ArgumentException for a value of another type that it
            // can neither widen nor implicitly convert, and for null on a value-type property.
            // Here null becomes DefaultValue and any other value, strings included, goes through
            // ConvertTo, so "12" set on a double property gives 12.
            value = value == null ? property.DefaultValue : TypeConversion.ConvertTo(value, property.ReturnType);
            if (property.Coerce != null)
            {
                value = property.Coerce(this, value);
            }
            object old = GetValue(property);
            _values[property] = value;
            if (Equals(old, value))
            {
                return;
            }
            property.Changed?.Invoke(this, old, value);
            OnPropertyChanged(property.PropertyName);
            if (from == null && _bindings.TryGetValue(property, out BindingExpression binding))
            {
                binding.WriteBack(value);
            }
        }
    }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }

        public string StringFormat { get; set; }
    }

    public sealed class Binding : BindingBase
    {
        public Binding()
        {
        }

        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null,
            object converterParameter = null, string stringFormat = null, object source = null)
        {
            Path = path;
            Mode = mode;
            Converter = converter;
            ConverterParameter = converterParameter;
            StringFormat = stringFormat;
            Source = source;
        }

        public string Path { get; set; }

        public IValueConverter Converter { get; set; }

        public object ConverterParameter { get; set; }

        public object Source { get; set; }
    }

    // One binding applied to one target property.
    sealed class BindingExpression
    {
        readonly BindableObject _target;
        readonly BindableProperty _property;
        readonly Binding _binding;
        readonly string[] _path;
        readonly List<(INotifyPropertyChanged Source, PropertyChangedEventHandler Handler)> _subscriptions = new List<(INotifyPropertyChanged, PropertyChangedEventHandler)>();
        object _leaf;
        PropertyInfo _leafProperty;
        bool _applying;
        bool _detached;
        int _queued;

        internal BindingExpression(BindableObject target, BindableProperty property, Binding binding)
        {
            _target = target;
            _property = property;
            _binding = binding;
            string path = (binding.Path ?? "").Trim();
            _path = path.Length == 0 || path == "." ? Array.Empty<string>() : path.Split('.').Select(p => p.Trim()).ToArray();
        }

        internal bool UsesContext => _binding.Source == null;

        BindingMode Mode => _binding.Mode == BindingMode.Default ? _property.DefaultBindingMode : _binding.Mode;

        internal bool WritesBack => Mode == BindingMode.TwoWay || Mode == BindingMode.OneWayToSource;

        internal void Apply()
        {
            Unsubscribe();
            _detached = false;
            _leaf = null;
            _leafProperty = null;
            BindingMode mode = Mode;
            object value = UsesContext ? _target.BindingContext : _binding.Source;
            bool found = value != null;
            for (int i = 0; i < _path.Length && found; i++)
            {
                if (mode != BindingMode.OneTime && value is INotifyPropertyChanged source)
                {
                    Subscribe(source, _path[i]);
                }
                PropertyInfo info = TypeConversion.FindProperty(value.GetType(), _path[i]);
                if (info == null)
                {
                    found = false;
                    break;
                }
                _leaf = value;
                _leafProperty = info;
                value = info.GetValue(value);
                found = value != null || i == _path.Length - 1;
            }
            if (mode == BindingMode.OneWayToSource)
            {
                return;
            }
            try
            {
                if (!found)
                {
                    value = null;
                }
                else
                {
                    if (_binding.Converter != null)
                    {
                        value = _binding.Converter.Convert(value, _property.ReturnType, _binding.ConverterParameter, CultureInfo.CurrentUICulture);
                    }
                    if (_binding.StringFormat != null)
                    {
                        value = string.Format(CultureInfo.CurrentCulture, _binding.StringFormat, value);
                    }
                }
                _applying = true;
                _target.SetValueCore(_property, value, this);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                Console.Error.WriteLine($"Binding error: {_binding.Path} -> {_property}: {e.Message}");
            }
            finally
            {
                _applying = false;
            }
        }

        internal void WriteBack(object value)
        {
            if (_applying || !WritesBack || _leaf == null || _leafProperty == null || !_leafProperty.CanWrite)
            {
                return;
            }
            if (_binding.Converter != null)
            {
                value = _binding.Converter.ConvertBack(value, _leafProperty.PropertyType, _binding.ConverterParameter, CultureInfo.CurrentUICulture);
            }
            value = TypeConversion.ConvertTo(value, _leafProperty.PropertyType);
            if (!Equals(_leafProperty.GetValue(_leaf), value))
            {
                _leafProperty.SetValue(_leaf, value);
            }
        }

        internal void Detach()
        {
            _detached = true;
            Unsubscribe();
        }

        void Subscribe(INotifyPropertyChanged source, string name)
        {
            PropertyChangedEventHandler handler = (sender, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name)
                {
                    Refresh();
                }
            };
            source.PropertyChanged += handler;
            _subscriptions.Add((source, handler));
        }

        void Unsubscribe()
        {
            foreach ((INotifyPropertyChanged source, PropertyChangedEventHandler handler) in _subscriptions)
            {
                source.PropertyChanged -= handler;
            }
            _subscriptions.Clear();
        }

        void Refresh()
        {
            if (UiThread.IsCurrent)
            {
                if (!_detached)
                {
                    Apply();
                }
                return;
            }
            if (System.Threading.Interlocked.Exchange(ref _queued, 1) == 0)
            {
                UiThread.Post(() =>
                {
                    _queued = 0;
                    if (!_detached)
                    {
                        Apply();
                    }
                });
            }
        }
    }

    // Conversions of binding values and XAML literals to property types.
    static class TypeConversion
    {
        /// <summary>
        /// Fixed sizes, the same on every platform; Xamarin.Forms asks the platform for the size of
        /// each NamedSize.
        /// </summary>
        static readonly Dictionary<string, double> NamedSizes = new Dictionary<string, double>
        {
            ["Default"] = -1, ["Micro"] = 10, ["Small"] = 14, ["Medium"] = 17, ["Large"] = 22,
        };

        internal static object ConvertTo(object value, Type type)
        {
            if (value == null)
            {
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(string))
            {
                return value is IFormattable f ? f.ToString(null, CultureInfo.CurrentCulture) : value.ToString();
            }
            if (value is string s)
            {
                return FromString(s, t);
            }
            if (t.IsEnum)
            {
                return Enum.ToObject(t, value);
            }
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(t))
            {
                return System.Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
            }
            MethodInfo implicitOp = value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == t);
            if (implicitOp != null)
            {
                return implicitOp.Invoke(null, new[] { value });
            }
            throw new InvalidCastException($"Cannot convert {value.GetType().Name} to {type.Name}");
        }

        internal static object FromString(string s, Type type)
        {
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(string) || t == typeof(object))
            {
                return s;
            }
            string v = s.Trim();
            if (t.IsEnum)
            {
                return Enum.Parse(t, v, true);
            }
            if (t == typeof(double) && NamedSizes.TryGetValue(v, out double size))
            {
                return size;
            }
            // Only "#" hex strings are parsed here; named colors are found by the static-member
            // lookup further down. The rgb(), rgba(), hsl() and hsla() forms that Xamarin.Forms'
            // color converter accepts end in FormatException here.
            if (t == typeof(Color) && v.StartsWith("#"))
            {
                return Color.FromHex(v);
            }
            if (t == typeof(Thickness))
            {
                double[] n = v.Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
            }
            if (t == typeof(GridLength))
            {
                if (v.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                {
                    return GridLength.Auto;
                }
                return v.EndsWith("*")
                    ? new GridLength(v.Length == 1 ? 1 : double.Parse(v.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star)
                    : new GridLength(double.Parse(v, CultureInfo.InvariantCulture));
            }
            if (t == typeof(ImageSource))
            {
                // Every string becomes a file source; Xamarin.Forms' ImageSourceConverter turns an
                // absolute URI whose scheme isn't file into a URI source instead.
                return ImageSource.FromFile(v);
            }
            if (t == typeof(Button.ButtonContentLayout))
            {
                string[] parts = v.Split(',');
                var position = (Button.ButtonContentLayout.ImagePosition)Enum.Parse(typeof(Button.ButtonContentLayout.ImagePosition), parts[0].Trim(), true);
                return new Button.ButtonContentLayout(position, parts.Length > 1 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : 10);
            }
            if (t == typeof(TimeSpan))
            {
                return TimeSpan.Parse(v, CultureInfo.InvariantCulture);
            }
            if (t == typeof(Uri))
            {
                return new Uri(v, UriKind.RelativeOrAbsolute);
            }
            if (typeof(IConvertible).IsAssignableFrom(t))
            {
                return System.Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
            }
            // Named values: LayoutOptions.Start, Keyboard.Numeric, Color.Accent, ...
            MemberInfo member = t.GetMember(v, BindingFlags.Public | BindingFlags.Static).FirstOrDefault();
            if (member is FieldInfo field && field.FieldType == t)
            {
                return field.GetValue(null);
            }
            if (member is PropertyInfo property && property.PropertyType == t)
            {
                return property.GetValue(null);
            }
            throw new FormatException($"Cannot convert \"{s}\" to {t.Name}");
        }

        // The most derived public instance property of that name (a `new` property hides the base one).
        internal static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo info = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (info != null && info.GetIndexParameters().Length == 0)
                {
                    return info;
                }
            }
            return null;
        }

        internal static BindableProperty FindBindableProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (field != null && field.FieldType == typeof(BindableProperty))
                {
                    return (BindableProperty)field.GetValue(null);
                }
            }
            return null;
        }
    }
}
