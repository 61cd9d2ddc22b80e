// Stand-in for the uDPI configuration model (uDPI.Configuration): package XML is read into ConfigurationElement
// trees. An element's name is the name of its class (searched in the loaded assemblies); its attributes set the
// properties that carry the same [ConfigXMLField] name or property name; its child elements become Children.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace uDPI.Configuration
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public partial class ConfigXMLFieldAttribute : Attribute
    {
        public ConfigXMLFieldAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public partial interface IConfigurationElement
    {
        string Name { get; set; }
        IConfigurationElement Parent { get; set; }
        ReadOnlyObservableConfigurationElementCollection Children { get; }
    }

    public partial class ReadOnlyObservableConfigurationElementCollection : ReadOnlyObservableCollection<IConfigurationElement>
    {
        public ReadOnlyObservableConfigurationElementCollection()
            : base(new ObservableCollection<IConfigurationElement>())
        {
        }

        internal void Add(IConfigurationElement element)
        {
            Items.Add(element);
        }
    }

    [Serializable]
    public partial class ConfigurationElement : IConfigurationElement
    {
        private readonly ReadOnlyObservableConfigurationElementCollection _Children = new ReadOnlyObservableConfigurationElementCollection();

        [ConfigXMLField("Name")]
        public string Name { get; set; }

        [ConfigXMLField("Label")]
        public string Label { get; set; }

        [ConfigXMLField("TypeOf")]
        public string TypeOf { get; set; }

        public IConfigurationElement Parent { get; set; }

        public ReadOnlyObservableConfigurationElementCollection Children
        {
            get { return _Children; }
        }

        public void AddChild(IConfigurationElement child)
        {
            child.Parent = this;
            _Children.Add(child);
        }

        /// <summary>The first child (at any depth) with the given name.</summary>
        public IConfigurationElement GetElement(string name)
        {
            foreach (IConfigurationElement child in _Children)
            {
                if (child.Name == name)
                {
                    return child;
                }
                ConfigurationElement element = child as ConfigurationElement;
                IConfigurationElement found = element == null ? null : element.GetElement(name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>Every element of type T at any depth below this one.</summary>
        public IEnumerable<T> Descendants<T>() where T : class, IConfigurationElement
        {
            foreach (IConfigurationElement child in _Children)
            {
                if (child is T)
                {
                    yield return (T)child;
                }
                ConfigurationElement element = child as ConfigurationElement;
                if (element != null)
                {
                    foreach (T item in element.Descendants<T>())
                    {
                        yield return item;
                    }
                }
            }
        }
    }

    /// <summary>Reads package XML into ConfigurationElement trees.</summary>
    public static partial class ConfigurationReader
    {
        public static ConfigurationElement Read(Stream stream)
        {
            return (ConfigurationElement)Create(XDocument.Load(stream).Root);
        }

        private static readonly Dictionary<string, Type> _Found = new Dictionary<string, Type>();
        private static readonly Dictionary<Assembly, Type[]> _Types = new Dictionary<Assembly, Type[]>();

        public static Type FindType(string name)
        {
            lock (_Found)
            {
                Type found;
                if (!_Found.TryGetValue(name, out found))
                {
                    found = Search(name);
                    if (found != null)
                    {
                        _Found[name] = found;
                    }
                }
                return found;
            }
        }

        private static Type Search(string name)
        {
            if (name.IndexOf(',') > 0 || name.IndexOf('.') > 0)
            {
                Type named = Type.GetType(name, false);
                if (named != null)
                {
                    return named;
                }
                name = name.Split(',')[0].Trim();
            }
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().OrderBy(a => a == typeof(ConfigurationElement).Assembly ? 0 : 1))
            {
                Type[] types;
                if (!_Types.TryGetValue(assembly, out types))
                {
                    try
                    {
                        types = assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        types = e.Types.Where(t => t != null).ToArray();
                    }
                    _Types[assembly] = types;
                }
                Type found = types.FirstOrDefault(t => (t.Name == name || t.FullName == name) && typeof(IConfigurationElement).IsAssignableFrom(t) && !t.IsAbstract);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static IConfigurationElement Create(XElement xml)
        {
            Type type = FindType(xml.Name.LocalName) ?? typeof(ConfigurationElement);
            IConfigurationElement element = (IConfigurationElement)Activator.CreateInstance(type);
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (XAttribute attribute in xml.Attributes())
            {
                string key = attribute.Name.LocalName;
                PropertyInfo property = properties.FirstOrDefault(p => p.CanWrite && p.GetCustomAttributes(typeof(ConfigXMLFieldAttribute), true).Cast<ConfigXMLFieldAttribute>().Any(a => string.Equals(a.Name, key, StringComparison.OrdinalIgnoreCase)))
                    ?? properties.FirstOrDefault(p => p.CanWrite && string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
                if (property != null)
                {
                    property.SetValue(element, Convert(attribute.Value, property.PropertyType), null);
                }
            }
            ConfigurationElement parent = element as ConfigurationElement;
            foreach (XElement child in xml.Elements())
            {
                if (parent != null)
                {
                    parent.AddChild(Create(child));
                }
            }
            return element;
        }

        private static object Convert(string text, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string) || target == typeof(object))
            {
                return text;
            }
            if (target.IsEnum)
            {
                return Enum.Parse(target, text, true);
            }
            if (target == typeof(bool))
            {
                return text == "1" || bool.Parse(text);
            }
            return System.Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
        }
    }
}
