// Stand-in for Xamarin.Forms, written from FTPRushMobile's own uses: it keeps state and raises events, and draws nothing.
// The element tree: Element (Parent, BindingContext passed down to children, x:Name kept in StyleId, Effects),
// VisualElement (visibility, enabled, size requests, Behaviors, Triggers, Resources, Style), View (margin, layout
// options, gesture recognizers); styles, setters, data triggers, resource dictionaries, behaviors, effects.
// GetVisibleChildren() lists what a user would see inside an element, in order; Phone walks it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class Element : BindableObject
    {
        readonly List<Element> _children = new List<Element>();
        Element _parent;
        IList<Effect> _effects;

        public Element Parent
        {
            get => _parent;
            set
            {
                if (_parent == value)
                {
                    return;
                }
                _parent?._children.Remove(this);
                _parent = value;
                if (value != null)
                {
                    value._children.Add(this);
                    InheritContext(value.BindingContext);
                }
                OnPropertyChanged();
            }
        }

        // The x:Name the element was given in XAML.
        public string StyleId { get; set; }

        public IList<Effect> Effects => _effects ??= new List<Effect>();

        // x:Names of the XAML (or of one DataTemplate instance) loaded into this element.
        internal Dictionary<string, object> NameScope { get; set; }

        // What a user would see inside this element, in order (invisible ones included; Phone skips those).
        public virtual IEnumerable<Element> GetVisibleChildren() => Enumerable.Empty<Element>();

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            foreach (Element child in _children.ToArray())
            {
                child.InheritContext(BindingContext);
            }
        }

        internal void Adopt(Element oldChild, Element newChild)
        {
            if (oldChild != null && oldChild.Parent == this)
            {
                oldChild.Parent = null;
            }
            if (newChild != null)
            {
                newChild.Parent = this;
            }
        }

        public override string ToString() => GetType().Name + (StyleId != null ? " " + StyleId : "");
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name)
        {
            for (Element e = element; e != null; e = e.Parent)
            {
                if (e.NameScope != null && e.NameScope.TryGetValue(name, out object found))
                {
                    return (T)found;
                }
            }
            return default;
        }
    }

    public class VisualElement : Element
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1d);

        IList<Behavior> _behaviors;
        IList<TriggerBase> _triggers;
        ResourceDictionary _resources;
        Style _style;

        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }

        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }

        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }

        public double WidthRequest { get => (double)GetValue(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }

        public double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }

        public IList<Behavior> Behaviors => _behaviors ??= new HookedCollection<Behavior>(b => b.AttachTo(this), b => b.DetachFrom(this));

        public IList<TriggerBase> Triggers => _triggers ??= new HookedCollection<TriggerBase>(t => t.AttachTo(this), t => t.DetachFrom(this));

        public ResourceDictionary Resources
        {
            get => _resources ??= new ResourceDictionary();
            set => _resources = value;
        }

        internal bool HasResources => _resources != null;

        public Style Style
        {
            get => _style;
            set
            {
                _style = value;
                // Only the new style's setters are applied, once, at assignment; values set by a
                // style it replaces stay on the element, whereas Xamarin.Forms takes a replaced
                // style's values back off.
                value?.Apply(this);
            }
        }

        /// <summary>
        /// Always returns true and changes nothing, unlike Xamarin.Forms, which asks the platform
        /// to move focus to the element and returns whether that worked.
        /// </summary>
        public bool Focus() => true;
    }

    public class View : VisualElement
    {
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), default(Thickness));
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);

        IList<GestureRecognizer> _gestures;

        public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }

        public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }

        public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }

        public IList<GestureRecognizer> GestureRecognizers => _gestures ??= new HookedCollection<GestureRecognizer>(g => g.Parent = this, g => g.Parent = null);
    }

    // A list that tells its owner when items come and go (children get their Parent, behaviors get attached).
    class HookedCollection<T> : Collection<T>
    {
        readonly Action<T> _added;
        readonly Action<T> _removed;

        internal HookedCollection(Action<T> added, Action<T> removed)
        {
            _added = added;
            _removed = removed;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            _added?.Invoke(item);
        }

        protected override void RemoveItem(int index)
        {
            T item = this[index];
            base.RemoveItem(index);
            _removed?.Invoke(item);
        }

        protected override void SetItem(int index, T item)
        {
            T old = this[index];
            base.SetItem(index, item);
            _removed?.Invoke(old);
            _added?.Invoke(item);
        }

        protected override void ClearItems()
        {
            List<T> old = this.ToList();
            base.ClearItems();
            old.ForEach(item => _removed?.Invoke(item));
        }
    }

    public abstract class Effect
    {
        internal Effect()
        {
        }
    }

    // Platform look only (nothing is drawn here): it is kept in Element.Effects and does nothing.
    public class RoutingEffect : Effect
    {
        /// <summary>
        /// The effectId is ignored, so no platform effect is looked up or attached; in
        /// Xamarin.Forms a RoutingEffect resolves the effect registered under that id.
        /// </summary>
        protected RoutingEffect(string effectId)
        {
        }
    }

    public abstract class Behavior : BindableObject
    {
        internal Behavior(Type associatedType)
        {
            AssociatedType = associatedType;
        }

        protected Type AssociatedType { get; }

        protected virtual void OnAttachedTo(BindableObject bindable)
        {
        }

        protected virtual void OnDetachingFrom(BindableObject bindable)
        {
        }

        internal void AttachTo(BindableObject bindable)
        {
            if (!AssociatedType.IsInstanceOfType(bindable))
            {
                throw new InvalidOperationException($"{GetType().Name} can only be attached to a {AssociatedType.Name}");
            }
            OnAttachedTo(bindable);
        }

        internal void DetachFrom(BindableObject bindable) => OnDetachingFrom(bindable);
    }

    public class Behavior<T> : Behavior where T : BindableObject
    {
        protected Behavior() : base(typeof(T))
        {
        }

        protected override void OnAttachedTo(BindableObject bindable)
        {
            base.OnAttachedTo(bindable);
            OnAttachedTo((T)bindable);
        }

        protected virtual void OnAttachedTo(T bindable)
        {
        }

        protected override void OnDetachingFrom(BindableObject bindable)
        {
            OnDetachingFrom((T)bindable);
            base.OnDetachingFrom(bindable);
        }

        protected virtual void OnDetachingFrom(T bindable)
        {
        }
    }

    public sealed class Setter
    {
        public BindableProperty Property { get; set; }

        public object Value { get; set; }

        internal void Apply(BindableObject target)
        {
            target.SetValueCore(Property, Value, null);
        }
    }

    [ContentProperty("Setters")]
    public sealed class Style
    {
        public Style(Type targetType)
        {
            TargetType = targetType;
        }

        public Type TargetType { get; }

        public IList<Setter> Setters { get; } = new List<Setter>();

        internal void Apply(BindableObject target)
        {
            foreach (Setter setter in Setters)
            {
                setter.Apply(target);
            }
        }
    }

    public abstract class TriggerBase
    {
        internal TriggerBase(Type targetType)
        {
            TargetType = targetType;
        }

        public Type TargetType { get; }

        public IList<Setter> Setters { get; } = new List<Setter>();

        internal abstract void AttachTo(BindableObject element);

        internal abstract void DetachFrom(BindableObject element);
    }

    // Applies its setters while the bound value equals Value, and puts the element's earlier values back after.
    [ContentProperty("Setters")]
    public sealed class DataTrigger : TriggerBase
    {
        readonly Dictionary<BindableObject, (BindableProperty Watch, List<(BindableProperty, object)> Saved)> _attached =
            new Dictionary<BindableObject, (BindableProperty, List<(BindableProperty, object)>)>();

        public DataTrigger(Type targetType) : base(targetType)
        {
        }

        public BindingBase Binding { get; set; }

        public object Value { get; set; }

        internal override void AttachTo(BindableObject element)
        {
            BindableProperty watch = BindableProperty.Create("DataTriggerValue", typeof(object), typeof(DataTrigger), null,
                propertyChanged: (b, o, n) => Evaluate(b, n));
            _attached[element] = (watch, null);
            element.SetBinding(watch, Binding);
            Evaluate(element, element.GetValue(watch));
        }

        internal override void DetachFrom(BindableObject element)
        {
            if (_attached.TryGetValue(element, out var state))
            {
                element.RemoveBinding(state.Watch);
                Evaluate(element, new object());
                _attached.Remove(element);
            }
        }

        void Evaluate(BindableObject element, object value)
        {
            if (!_attached.TryGetValue(element, out var state))
            {
                return;
            }
            object expected = Value is string s && value != null && !(value is string) ? TypeConversion.FromString(s, value.GetType()) : Value;
            bool matches = Equals(value, expected);
            if (matches && state.Saved == null)
            {
                var saved = Setters.Select(setter => (setter.Property, element.GetValue(setter.Property))).ToList();
                _attached[element] = (state.Watch, saved);
                foreach (Setter setter in Setters)
                {
                    setter.Apply(element);
                }
            }
            else if (!matches && state.Saved != null)
            {
                _attached[element] = (state.Watch, null);
                foreach ((BindableProperty property, object old) in state.Saved)
                {
                    element.SetValueCore(property, old, null);
                }
            }
        }
    }

    public class ResourceDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        readonly Dictionary<string, object> _items = new Dictionary<string, object>();

        public int Count => _items.Count;

        public object this[string key]
        {
            // Only this dictionary's own entries are searched; Xamarin.Forms also looks through
            // MergedDictionaries, which this stub does not have.
            get => _items.TryGetValue(key, out object value) ? value : throw new KeyNotFoundException($"The resource '{key}' is not present in the dictionary.");
            set => _items[key] = value;
        }

        public void Add(string key, object value) => _items.Add(key, value);

        // An implicit style: it applies to every element of exactly its TargetType.
        public void Add(Style implicitStyle) => _items[implicitStyle.TargetType.FullName] = implicitStyle;

        public bool ContainsKey(string key) => _items.ContainsKey(key);

        public bool TryGetValue(string key, out object value) => _items.TryGetValue(key, out value);

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
