// Stand-in for Xamarin.Forms (Xamarin.Forms.Xaml), written from FTPRushMobile's own uses: it keeps state and raises
// events, and draws nothing.
// The run-time half of the XAML build step (Xamarin.Forms.targets writes the other half, the partial classes).
// LoadFromXaml(view, type) finds the embedded .xaml whose root x:Class is the type's full name and builds the element
// tree into the view: elements of the forms namespace and of clr-namespace:NS[;assembly=A]; attributes converted to the
// property types; attached properties (Grid.Row, NavigationPage.TitleView, plugin:TabBadge.BadgeText); property
// elements and content properties; x:Name (kept for FindByName and in StyleId), x:Key, x:TypeArguments, x:Array,
// x:Type, x:Static, x:Reference, x:Null; {Binding}, {StaticResource}, custom markup extensions (named or positional
// through ContentProperty); implicit styles; OnIdiom (the phone's value); DataTemplate (content made on demand);
// event handlers wired by name to methods of the root object.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    public static class Extensions
    {
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            try
            {
                XamlLoader.Load(view, XamlLoader.FindXaml(callingType));
            }
            catch (XamlParseException e)
            {
                throw new XamlParseException($"{callingType.Name}.xaml: {e.Message}", null, e);
            }
            return view;
        }
    }

    public enum XamlCompilationOptions
    {
        Skip = 1,
        Compile = 2,
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions)
        {
            XamlCompilationOptions = xamlCompilationOptions;
        }

        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }

    public interface IMarkupExtension
    {
        object ProvideValue(IServiceProvider serviceProvider);
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message, IXmlLineInfo xmlInfo = null, Exception innerException = null)
            : base(xmlInfo != null && xmlInfo.HasLineInfo() ? $"Position {xmlInfo.LineNumber}:{xmlInfo.LinePosition}. {message}" : message, innerException)
        {
        }
    }

    sealed class XamlLoader
    {
        const string FormsNs = "http://xamarin.com/schemas/2014/forms";
        const string XNs = "http://schemas.microsoft.com/winfx/2009/xaml";
        static readonly XName XNameAttribute = XName.Get("Name", XNs);
        static readonly XName XKey = XName.Get("Key", XNs);
        static readonly XName XTypeArguments = XName.Get("TypeArguments", XNs);
        static readonly ConcurrentDictionary<Assembly, Dictionary<string, XElement>> Sources = new ConcurrentDictionary<Assembly, Dictionary<string, XElement>>();

        readonly object _root;
        readonly Dictionary<string, object> _names = new Dictionary<string, object>();
        readonly XamlLoader _outer;

        XamlLoader(object root, XamlLoader outer)
        {
            _root = root;
            _outer = outer;
        }

        // The chain of objects being built, innermost first: resources and style target types are looked up along it.
        sealed class Node
        {
            internal Node(object obj, Node up)
            {
                Obj = obj;
                Up = up;
            }

            internal object Obj { get; }

            internal Node Up { get; }
        }

        // A property to set: a CLR property, a bindable property, or both.
        sealed class Member
        {
            internal PropertyInfo Clr;
            internal BindableProperty Bindable;
            internal string Name;

            internal Type Type => Bindable?.ReturnType ?? Clr.PropertyType;

            internal bool CanSet => Bindable != null || Clr.CanWrite;
        }

        internal static XElement FindXaml(Type type)
        {
            Dictionary<string, XElement> byClass = Sources.GetOrAdd(type.Assembly, assembly =>
            {
                var found = new Dictionary<string, XElement>();
                foreach (string name in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)))
                {
                    using (Stream stream = assembly.GetManifestResourceStream(name))
                    {
                        XElement root = XDocument.Load(stream, LoadOptions.SetLineInfo).Root;
                        string cls = (string)root.Attribute(XName.Get("Class", XNs));
                        if (cls != null)
                        {
                            found[cls] = root;
                        }
                    }
                }
                return found;
            });
            return byClass.TryGetValue(type.FullName, out XElement xaml)
                ? xaml
                : throw new XamlParseException($"No embedded .xaml with x:Class=\"{type.FullName}\" in {type.Assembly.GetName().Name}.");
        }

        internal static void Load(object root, XElement element)
        {
            var loader = new XamlLoader(root, null);
            if (root is Element e)
            {
                e.NameScope = loader._names;
            }
            loader.Fill(root, element, new Node(root, null), false);
        }

        object Create(XElement el, Node up)
        {
            try
            {
                if (el.Name == XName.Get("Array", XNs))
                {
                    return CreateArray(el, up);
                }
                Type type = ResolveType(el, el.Name);
                if (type == typeof(DataTemplate))
                {
                    return CreateTemplate(el, up);
                }
                XAttribute targetType = el.Attribute("TargetType");
                bool typeInCtor = targetType != null && type.GetConstructor(Type.EmptyTypes) == null && type.GetConstructor(new[] { typeof(Type) }) != null;
                object obj = typeInCtor ? Activator.CreateInstance(type, ResolveTypeName(el, targetType.Value)) : Activator.CreateInstance(type);
                // Implicit styles are looked for only in the resources along the chain of objects
                // being built, whereas Xamarin.Forms also applies implicit styles kept in the
                // application's resources.
                if (obj is VisualElement visual && FindResource(up, type.FullName, out object style) && style is Style implicitStyle)
                {
                    implicitStyle.Apply(visual);
                }
                Fill(obj, el, new Node(obj, up), typeInCtor);
                return obj;
            }
            catch (Exception e)
            {
                throw Wrap(e, "", el);
            }
        }

        void Fill(object obj, XElement el, Node node, bool skipTargetType)
        {
            foreach (XAttribute attr in el.Attributes())
            {
                if (attr.IsNamespaceDeclaration || (skipTargetType && attr.Name.LocalName == "TargetType" && attr.Name.Namespace == XNamespace.None))
                {
                    continue;
                }
                if (attr.Name.NamespaceName == XNs)
                {
                    if (attr.Name == XNameAttribute)
                    {
                        RegisterName(attr.Value, obj, attr);
                    }
                    continue;
                }
                try
                {
                    SetAttribute(obj, el, attr, node);
                }
                catch (Exception e)
                {
                    throw Wrap(e, $"{attr.Name.LocalName}=\"{attr.Value}\": ", attr);
                }
            }
            foreach (XElement child in el.Elements())
            {
                if (child.Name.LocalName.Contains('.'))
                {
                    SetPropertyElement(obj, child, node);
                }
                else if (obj is ResourceDictionary dictionary)
                {
                    AddResource(dictionary, child, Create(child, node));
                }
                else
                {
                    AddContent(obj, child, Create(child, node));
                }
            }
        }

        void SetAttribute(object obj, XElement el, XAttribute attr, Node node)
        {
            string name = attr.Name.LocalName;
            int dot = name.LastIndexOf('.');
            Member member;
            if (dot > 0)
            {
                XNamespace ns = attr.Name.Namespace == XNamespace.None ? el.GetDefaultNamespace() : attr.Name.Namespace;
                Type owner = ResolveType(el, ns + name.Substring(0, dot));
                member = FindMember(owner, name.Substring(dot + 1), owner.IsInstanceOfType(obj))
                    ?? throw new XamlParseException($"No property {name} on {obj.GetType().Name}.", attr);
            }
            else if (obj is Setter setter && name == "Property")
            {
                Type target = TargetTypeOf(node.Up) ?? throw new XamlParseException("A Setter must be inside a Style or a trigger.", attr);
                setter.Property = TypeConversion.FindBindableProperty(target, attr.Value)
                    ?? throw new XamlParseException($"No bindable property {attr.Value} on {target.Name}.", attr);
                return;
            }
            else
            {
                EventInfo evt = obj.GetType().GetEvent(name);
                if (evt != null)
                {
                    WireEvent(obj, evt, attr.Value, attr);
                    return;
                }
                member = FindMember(obj.GetType(), name, true) ?? throw new XamlParseException($"No property or event {name} on {obj.GetType().Name}.", attr);
            }
            string raw = attr.Value;
            object value = raw.StartsWith("{}") ? raw.Substring(2) : raw.StartsWith("{") ? ParseMarkup(raw, el, node) : raw;
            Assign(obj, member, Unwrap(value, member.Type), el);
        }

        void SetPropertyElement(object obj, XElement child, Node node)
        {
            string name = child.Name.LocalName;
            int dot = name.LastIndexOf('.');
            Type owner = ResolveType(child, child.Name.Namespace + name.Substring(0, dot));
            Member member = FindMember(owner.IsInstanceOfType(obj) ? obj.GetType() : owner, name.Substring(dot + 1), owner.IsInstanceOfType(obj))
                ?? throw new XamlParseException($"No property {name} on {obj.GetType().Name}.", child);
            foreach (XElement valueElement in child.Elements())
            {
                object value = Create(valueElement, node);
                if (member.Type == typeof(ResourceDictionary) && !(value is ResourceDictionary))
                {
                    AddResource(((VisualElement)obj).Resources, valueElement, value);
                }
                else
                {
                    AddToMember(obj, member, value, valueElement);
                }
            }
        }

        void AddContent(object obj, XElement child, object value)
        {
            var content = obj.GetType().GetCustomAttribute<ContentPropertyAttribute>(true);
            if (content != null)
            {
                AddToMember(obj, FindMember(obj.GetType(), content.Name, true), value, child);
            }
            else if (obj is IList list)
            {
                list.Add(value);
            }
            else
            {
                MethodInfo add = obj.GetType().GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(value))
                    ?? throw new XamlParseException($"{obj.GetType().Name} takes no content.", child);
                add.Invoke(obj, new[] { value });
            }
        }

        // One value for a property: set when it fits and the property can be set, else added to the property's list.
        void AddToMember(object obj, Member member, object value, XElement el)
        {
            value = Unwrap(value, member.Type);
            if (member.CanSet && (value == null || member.Type.IsInstanceOfType(value)))
            {
                Assign(obj, member, value, el);
                return;
            }
            object current = member.Bindable != null && obj is BindableObject bindable ? bindable.GetValue(member.Bindable) : member.Clr?.GetValue(obj);
            if (current is IList list)
            {
                list.Add(value);
                return;
            }
            throw new XamlParseException($"{value?.GetType().Name} can't be given to {member.Name}.", el);
        }

        // The value is already unwrapped (Unwrap); strings are converted to the property's type when it is set.
        void Assign(object obj, Member member, object value, XElement el)
        {
            if (value is BindingBase binding && !typeof(BindingBase).IsAssignableFrom(member.Type))
            {
                if (member.Bindable == null || !(obj is BindableObject target))
                {
                    throw new XamlParseException($"{member.Name} is not a bindable property.", el);
                }
                target.SetBinding(member.Bindable, binding);
                return;
            }
            if (value is string s && member.Type == typeof(Type))
            {
                value = ResolveTypeName(el, s);
            }
            if (member.Bindable != null && obj is BindableObject bindable)
            {
                bindable.SetValue(member.Bindable, value);
            }
            else if (member.Clr != null && member.Clr.CanWrite)
            {
                member.Clr.SetValue(obj, TypeConversion.ConvertTo(value, member.Type));
            }
            else
            {
                throw new XamlParseException($"{member.Name} can't be set.", el);
            }
        }

        // Errors keep the innermost XAML position; others (from constructors and setters) get this one.
        static Exception Wrap(Exception e, string what, IXmlLineInfo where)
        {
            Exception inner = e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
            return inner is XamlParseException ? inner : new XamlParseException(what + inner.Message, where, inner);
        }

        static object Unwrap(object value, Type target)
        {
            if (value != null && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(OnIdiom<>))
            {
                return value.GetType().GetProperty("Phone").GetValue(value);
            }
            if (value is IMarkupExtension extension && !target.IsInstanceOfType(value))
            {
                return extension.ProvideValue(null);
            }
            return value;
        }

        static Member FindMember(Type type, string name, bool clrToo)
        {
            PropertyInfo clr = clrToo ? TypeConversion.FindProperty(type, name) : null;
            BindableProperty bindable = TypeConversion.FindBindableProperty(type, name);
            return clr == null && bindable == null ? null : new Member { Clr = clr, Bindable = bindable, Name = name };
        }

        void WireEvent(object obj, EventInfo evt, string methodName, IXmlLineInfo where)
        {
            for (Type t = _root.GetType(); t != null; t = t.BaseType)
            {
                foreach (MethodInfo method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(m => m.Name == methodName))
                {
                    Delegate handler = Delegate.CreateDelegate(evt.EventHandlerType, _root, method, false);
                    if (handler != null)
                    {
                        evt.AddEventHandler(obj, handler);
                        return;
                    }
                }
            }
            throw new XamlParseException($"No method {methodName} on {_root.GetType().Name} can handle {evt.Name}.", where);
        }

        void RegisterName(string name, object obj, IXmlLineInfo where)
        {
            if (!_names.TryAdd(name, obj))
            {
                throw new XamlParseException($"An element is already named {name}.", where);
            }
            if (obj is Element element)
            {
                element.StyleId = name;
            }
        }

        object LookupName(string name) => _names.TryGetValue(name, out object found) ? found : _outer?.LookupName(name);

        void AddResource(ResourceDictionary dictionary, XElement el, object value)
        {
            string key = (string)el.Attribute(XKey);
            if (key != null)
            {
                dictionary.Add(key, value);
            }
            else if (value is Style style)
            {
                dictionary.Add(style);
            }
            else
            {
                throw new XamlParseException("A resource needs an x:Key.", el);
            }
        }

        static bool FindResource(Node node, string key, out object value)
        {
            for (Node n = node; n != null; n = n.Up)
            {
                if (n.Obj is ResourceDictionary dictionary && dictionary.TryGetValue(key, out value))
                {
                    return true;
                }
                if (n.Obj is VisualElement visual && visual.HasResources && visual.Resources.TryGetValue(key, out value))
                {
                    return true;
                }
            }
            value = null;
            return false;
        }

        static Type TargetTypeOf(Node node)
        {
            for (Node n = node; n != null; n = n.Up)
            {
                if (n.Obj is Style style)
                {
                    return style.TargetType;
                }
                if (n.Obj is TriggerBase trigger)
                {
                    return trigger.TargetType;
                }
            }
            return null;
        }

        // <DataTemplate>: its one element is built anew (with its own x:Names) each time content is asked for.
        object CreateTemplate(XElement el, Node up)
        {
            XElement body = el.Elements().SingleOrDefault() ?? throw new XamlParseException("A DataTemplate needs one element.", el);
            return new DataTemplate(() =>
            {
                var loader = new XamlLoader(_root, this);
                object content = loader.Create(body, up);
                if (content is Element element && loader._names.Count > 0)
                {
                    element.NameScope = loader._names;
                }
                return content;
            });
        }

        object CreateArray(XElement el, Node up)
        {
            string typeName = (string)el.Attribute("Type") ?? throw new XamlParseException("x:Array needs a Type.", el);
            Type type = typeName.StartsWith("{") ? (Type)ParseMarkup(typeName, el, up) : ResolveTypeName(el, typeName);
            object[] items = el.Elements().Select(child => Create(child, up)).ToArray();
            Array array = Array.CreateInstance(type, items.Length);
            Array.Copy(items, array, items.Length);
            return array;
        }

        object ParseMarkup(string text, XElement el, Node node)
        {
            int i = 0;
            object value = ParseExtension(text, ref i, el, node);
            if (text.Substring(i).Trim().Length > 0)
            {
                throw new XamlParseException($"Unexpected text after the markup extension: {text}", el);
            }
            return value;
        }

        object ParseExtension(string s, ref int i, XElement el, Node node)
        {
            SkipSpaces(s, ref i);
            i++; // '{'
            SkipSpaces(s, ref i);
            int start = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '}' && s[i] != ',')
            {
                i++;
            }
            string name = s.Substring(start, i - start);
            var args = new List<(string Key, object Value)>();
            while (true)
            {
                SkipSpaces(s, ref i);
                if (i >= s.Length)
                {
                    throw new XamlParseException($"Missing '}}' in {s}", el);
                }
                if (s[i] == '}')
                {
                    i++;
                    break;
                }
                if (s[i] == ',')
                {
                    i++;
                    continue;
                }
                string key = null;
                object value;
                if (s[i] == '{')
                {
                    value = ParseExtension(s, ref i, el, node);
                }
                else
                {
                    string token = ReadToken(s, ref i, true);
                    SkipSpaces(s, ref i);
                    if (i < s.Length && s[i] == '=')
                    {
                        i++;
                        key = token.Trim();
                        SkipSpaces(s, ref i);
                        value = i < s.Length && s[i] == '{' ? ParseExtension(s, ref i, el, node) : ReadToken(s, ref i, false);
                    }
                    else
                    {
                        value = token;
                    }
                }
                args.Add((key, value));
            }
            return Evaluate(name, args, el, node);
        }

        static string ReadToken(string s, ref int i, bool stopAtEquals)
        {
            SkipSpaces(s, ref i);
            if (i < s.Length && (s[i] == '\'' || s[i] == '"'))
            {
                char quote = s[i];
                int end = s.IndexOf(quote, i + 1);
                string quoted = s.Substring(i + 1, end - i - 1);
                i = end + 1;
                return quoted;
            }
            int start = i;
            while (i < s.Length && s[i] != ',' && s[i] != '}' && !(stopAtEquals && s[i] == '='))
            {
                i++;
            }
            return s.Substring(start, i - start).Trim();
        }

        static void SkipSpaces(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i]))
            {
                i++;
            }
        }

        object Evaluate(string name, List<(string Key, object Value)> args, XElement el, Node node)
        {
            int colon = name.IndexOf(':');
            XNamespace ns = colon < 0 ? el.GetDefaultNamespace() : el.GetNamespaceOfPrefix(name.Substring(0, colon));
            string local = colon < 0 ? name : name.Substring(colon + 1);
            object first = args.Where(a => a.Key == null).Select(a => a.Value).FirstOrDefault();
            object Arg(string key) => args.Where(a => a.Key == key).Select(a => a.Value).FirstOrDefault();
            if (ns == XNs)
            {
                switch (local)
                {
                    case "Null":
                        return null;
                    case "Type":
                        return ResolveTypeName(el, (string)(first ?? Arg("TypeName")));
                    case "Reference":
                        string refName = (string)(first ?? Arg("Name"));
                        return LookupName(refName) ?? throw new XamlParseException($"x:Reference: nothing is named {refName}.", el);
                    case "Static":
                        string path = (string)(first ?? Arg("Member"));
                        int dot = path.LastIndexOf('.');
                        Type owner = ResolveTypeName(el, path.Substring(0, dot));
                        MemberInfo staticMember = owner.GetMember(path.Substring(dot + 1), BindingFlags.Public | BindingFlags.Static).FirstOrDefault();
                        return staticMember is FieldInfo f ? f.GetValue(null)
                            : staticMember is PropertyInfo p ? p.GetValue(null)
                            : throw new XamlParseException($"x:Static: no static member {path}.", el);
                }
            }
            if (ns == FormsNs && local == "Binding")
            {
                var binding = new Binding { Path = (string)(first ?? Arg("Path")) };
                foreach ((string key, object value) in args.Where(a => a.Key != null))
                {
                    switch (key)
                    {
                        case "Path":
                            break;
                        case "Mode":
                            binding.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), (string)value, true);
                            break;
                        case "Converter":
                            binding.Converter = (IValueConverter)value;
                            break;
                        case "ConverterParameter":
                            binding.ConverterParameter = value;
                            break;
                        case "Source":
                            binding.Source = value;
                            break;
                        case "StringFormat":
                            binding.StringFormat = (string)value;
                            break;
                        default:
                            // Binding keys that Xamarin.Forms accepts, such as FallbackValue,
                            // TargetNullValue or UpdateSourceEventName, throw here.
                            throw new XamlParseException($"Binding has no {key}.", el);
                    }
                }
                return binding;
            }
            if (ns == FormsNs && local == "StaticResource")
            {
                string key = (string)(first ?? Arg("Key"));
                // Only the resources along the chain of objects being built are searched, whereas
                // Xamarin.Forms' StaticResource falls back to Application.Current.Resources when
                // nothing nearer has the key.
                return FindResource(node, key, out object resource) ? resource : throw new XamlParseException($"StaticResource not found for key {key}.", el);
            }
            Type type = TryResolveType(el, ns + (local + "Extension")) ?? ResolveType(el, ns + local);
            object extension = Activator.CreateInstance(type);
            string contentName = type.GetCustomAttribute<ContentPropertyAttribute>(true)?.Name;
            foreach ((string key, object value) in args)
            {
                string memberName = key ?? contentName ?? throw new XamlParseException($"{type.Name} takes no positional value.", el);
                Member argMember = FindMember(type, memberName, true) ?? throw new XamlParseException($"{type.Name} has no {memberName}.", el);
                Assign(extension, argMember, Unwrap(value, argMember.Type), el);
            }
            // ProvideValue is given a null service provider here and in Unwrap. Xamarin.Forms
            // passes a provider that offers services such as IProvideValueTarget and
            // IRootObjectProvider, so an extension that asks its provider for a service meets null
            // here.
            return extension is IMarkupExtension markup
                ? markup.ProvideValue(null)
                : throw new XamlParseException($"{type.Name} is not a markup extension.", el);
        }

        Type ResolveTypeName(XElement el, string name)
        {
            int colon = name.IndexOf(':');
            XNamespace ns = colon < 0 ? el.GetDefaultNamespace() : el.GetNamespaceOfPrefix(name.Substring(0, colon));
            return ResolveType(el, ns + name.Substring(colon + 1));
        }

        Type ResolveType(XElement el, XName name)
        {
            return TryResolveType(el, name) ?? throw new XamlParseException($"Type {name.LocalName} not found in {name.NamespaceName}.", el);
        }

        Type TryResolveType(XElement el, XName name)
        {
            string ns = name.NamespaceName;
            string local = name.LocalName;
            Type type = null;
            if (ns == FormsNs)
            {
                type = FindType(typeof(Element).Assembly, "Xamarin.Forms." + local);
            }
            else if (ns == XNs)
            {
                type = Type.GetType("System." + local);
            }
            else if (ns.StartsWith("clr-namespace:"))
            {
                string[] parts = ns.Substring("clr-namespace:".Length).Split(';');
                string full = parts[0].Trim() + "." + local;
                string assemblyName = parts.Skip(1).Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("assembly="))?.Substring("assembly=".Length);
                type = FindType(_root.GetType().Assembly, full);
                if (type == null && assemblyName != null)
                {
                    try
                    {
                        type = FindType(Assembly.Load(assemblyName), full);
                    }
                    catch (IOException)
                    {
                        // Not there under that name: look through what is loaded.
                    }
                }
                type ??= AppDomain.CurrentDomain.GetAssemblies().Select(a => FindType(a, full)).FirstOrDefault(t => t != null);
            }
            if (type != null && type.IsGenericTypeDefinition)
            {
                string arguments = (string)el.Attribute(XTypeArguments) ?? throw new XamlParseException($"{local} needs x:TypeArguments.", el);
                type = type.MakeGenericType(arguments.Split(',').Select(a => ResolveTypeName(el, a.Trim())).ToArray());
            }
            return type;
        }

        static Type FindType(Assembly assembly, string fullName) => assembly.GetType(fullName) ?? assembly.GetType(fullName + "`1");
    }
}
