// Stand-in for Silverlight's XAML reader: builds a page's element tree from its XAML at run time:
// named elements, property elements, attribute values and event handlers (wired to the page's
// methods). Markup extensions are left alone; templates keep their XAML until LoadContent.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace PhoneStandIn
{
    internal static class Xaml
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly string[] DefaultNamespaces = { "System.Windows.Controls", "System.Windows", "System.Windows.Media" };

        // "/Assembly;component/Page.xaml": the component is the page (or application) object itself.
        public static void Load(object component, Uri resourceLocator)
        {
            string[] parts = resourceLocator.OriginalString.TrimStart('/').Split(new[] { ";component/" }, StringSplitOptions.None);
            var assembly = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == parts[0]);
            Fill(component, Read(assembly, parts[1]), component);
        }

        // The page whose XAML is `path` in the application's assembly.
        public static object Create(string path)
        {
            var assembly = Application.Current.GetType().Assembly;
            string cls = (string)Read(assembly, path).Attribute(X + "Class");
            return Activator.CreateInstance(assembly.GetType(cls));
        }

        private static XElement Read(Assembly assembly, string path)
        {
            using (var stream = assembly.GetManifestResourceStream(path))
            {
                if (stream == null)
                    throw new FileNotFoundException("No XAML " + path, path);
                return XDocument.Load(stream).Root;
            }
        }

        internal sealed class Template
        {
            public XElement Content;
            public object Root;

            public DependencyObject Build()
            {
                return (DependencyObject)Create(Content, Root, null, false);
            }
        }

        private static object Create(XElement element, object root, object parent, bool inTree = true)
        {
            var type = Resolve(element.Name);
            if (type == typeof(string))
                return element.Value;
            var created = Activator.CreateInstance(type);
            var child = created as FrameworkElement;
            if (child != null && parent is DependencyObject && !(parent is Application))
            {
                child.Parent = (DependencyObject)parent;
                var scope = root as FrameworkElement;
                if (scope != null && inTree)
                    scope.tree.Add(child);
            }
            var template = created as DataTemplate;
            if (template != null)
                template.content = new Template { Content = element.Elements().FirstOrDefault(), Root = root };
            else
                Fill(created, element, root, inTree);
            return created;
        }

        private static void Fill(object target, XElement element, object root, bool inTree = true)
        {
            var type = target.GetType();
            foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                string name = attribute.Name.LocalName, value = attribute.Value;
                if (attribute.Name == X + "Name")
                {
                    var named = target as FrameworkElement;
                    if (named != null)
                        named.Name = value;
                    var scope = root as FrameworkElement;
                    if (scope != null)
                        scope.names[value] = target;
                }
                else if (attribute.Name.Namespace == X || value.StartsWith("{"))
                    continue;
                else if (name.Contains("."))
                    SetAttached(target, Resolve(attribute.Name.Namespace + name.Split('.')[0]), name.Split('.')[1], value);
                else if (type.GetEvent(name) != null)
                {
                    var info = type.GetEvent(name);
                    var handler = root.GetType().GetMethod(value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    info.AddEventHandler(target, Delegate.CreateDelegate(info.EventHandlerType, root, handler));
                }
                else
                    SetProperty(target, type.GetProperty(name), value);
            }

            var content = type.GetCustomAttributes<ContentPropertyAttribute>(true).FirstOrDefault();
            foreach (var child in element.Elements())
            {
                if (child.Name.LocalName.Contains("."))
                {
                    string[] names = child.Name.LocalName.Split('.');
                    var owner = Resolve(child.Name.Namespace + names[0]);
                    if (!owner.IsAssignableFrom(type))
                        owner.GetMethod("Set" + names[1]).Invoke(null, new[] { target, Create(child.Elements().First(), root, target, inTree) });
                    else if (type.GetProperty(names[1]) != null)
                        Add(target, type.GetProperty(names[1]), child.Elements().Select(e => Tuple.Create(e, Create(e, root, target, inTree))));
                }
                else if (content != null)
                    Add(target, type.GetProperty(content.Name), new[] { Tuple.Create(child, Create(child, root, target, inTree)) });
            }
            if (content != null && !element.HasElements && element.Value.Trim() != "")
                SetProperty(target, type.GetProperty(content.Name), element.Value.Trim());
        }

        private static void Add(object target, PropertyInfo property, System.Collections.Generic.IEnumerable<Tuple<XElement, object>> children)
        {
            if (property == null)
                return;
            var collection = property.GetValue(target);
            foreach (var child in children)
            {
                if (collection is IDictionary)
                    ((IDictionary)collection)[(string)child.Item1.Attribute(X + "Key")] = child.Item2;
                else if (collection is IList && !(collection is string))
                    ((IList)collection).Add(child.Item2);
                else if (property.CanWrite)
                    property.SetValue(target, child.Item2);
            }
        }

        private static void SetAttached(object target, Type owner, string name, string value)
        {
            var setter = owner.GetMethod("Set" + name, BindingFlags.Static | BindingFlags.Public);
            if (setter != null)
                setter.Invoke(null, new[] { target, Convert(value, setter.GetParameters()[1].ParameterType) });
            else
                SetProperty(null, owner.GetProperty(name, BindingFlags.Static | BindingFlags.Public), value);
        }

        private static void SetProperty(object target, PropertyInfo property, string value)
        {
            if (property == null || !property.CanWrite)
                return;
            var converted = Convert(value, property.PropertyType);
            if (converted != null)
                property.SetValue(target, converted);
        }

        private static object Convert(string value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (type == typeof(string) || type == typeof(object))
                    return value;
                if (type.IsEnum)
                    return Enum.Parse(type, value, true);
                if (type == typeof(Uri))
                    return new Uri(value, UriKind.RelativeOrAbsolute);
                if (type == typeof(ImageSource))
                    return new BitmapImage(new Uri(value, UriKind.RelativeOrAbsolute));
                if (type == typeof(Brush))
                {
                    var color = typeof(Colors).GetProperty(value);
                    return color == null ? null : new SolidColorBrush((Color)color.GetValue(null));
                }
                return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        // An element's or attribute's XAML name: the default namespace is the platform's, a
        // "clr-namespace:" one names the CLR namespace, in the app or the stand-in.
        private static Type Resolve(XName name)
        {
            string ns = name.NamespaceName;
            var candidates = ns.StartsWith("clr-namespace:")
                ? new[] { ns.Substring(14).Split(';')[0] }
                : DefaultNamespaces;
            var type = candidates
                .SelectMany(n => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(n + "." + name.LocalName)))
                .FirstOrDefault(t => t != null);
            if (type == null)
                throw new InvalidOperationException("Unknown XAML type " + name);
            return type;
        }
    }
}
