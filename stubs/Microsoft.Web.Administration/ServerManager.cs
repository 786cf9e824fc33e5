// Stand-in for the IIS configuration library Microsoft.Web.Administration, which no registry here
// serves. It holds only the members that the project calls, and does their work on the XML file
// %windir%\system32\inetsrv\config\applicationHost.config: a section path such as
// "system.webServer/webdav/authoring" is the element path under <configuration>, a non-empty
// location path is a <location path="..."> element under <configuration>, and CommitChanges saves
// the file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// Opens applicationHost.config and saves the changes made to it.
    /// </summary>
    public class ServerManager : IDisposable
    {
        private Configuration applicationHost;

        public Configuration GetApplicationHostConfiguration()
        {
            if (this.applicationHost == null)
            {
                string windir = Environment.GetEnvironmentVariable("windir");
                this.applicationHost = new Configuration(Path.Combine(windir, "system32", "inetsrv", "config", "applicationHost.config"));
            }
            return this.applicationHost;
        }

        public void CommitChanges()
        {
            if (this.applicationHost != null)
            {
                this.applicationHost.Document.Save(this.applicationHost.FilePath);
            }
        }

        public void Dispose()
        {
            this.applicationHost = null;
        }
    }

    /// <summary>
    /// One configuration file, loaded whole.
    /// </summary>
    public class Configuration
    {
        internal readonly string FilePath;
        internal readonly XmlDocument Document = new XmlDocument();

        internal Configuration(string filePath)
        {
            this.FilePath = filePath;
            this.Document.Load(filePath);
        }

        /// <summary>
        /// The section at that path, under the location element of that path when it is not
        /// empty; missing elements are created.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XmlElement parent = this.Document.DocumentElement;
            if (!string.IsNullOrEmpty(locationPath))
            {
                XmlElement location = this.FindLocation(locationPath);
                if (location == null)
                {
                    location = this.Document.CreateElement("location");
                    location.SetAttribute("path", locationPath);
                    parent.AppendChild(location);
                }
                parent = location;
            }
            foreach (string name in sectionPath.Split('/'))
            {
                XmlElement child = parent[name];
                if (child == null)
                {
                    child = (XmlElement)parent.AppendChild(this.Document.CreateElement(name));
                }
                parent = child;
            }
            return new ConfigurationSection(parent);
        }

        public void RemoveLocationPath(string locationPath)
        {
            for (XmlElement location = this.FindLocation(locationPath); location != null; location = this.FindLocation(locationPath))
            {
                location.ParentNode.RemoveChild(location);
            }
        }

        private XmlElement FindLocation(string locationPath)
        {
            foreach (XmlNode node in this.Document.DocumentElement.ChildNodes)
            {
                XmlElement location = node as XmlElement;
                if (location != null && location.Name == "location" && location.GetAttribute("path") == locationPath)
                {
                    return location;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// An element of the file and its attributes.
    /// </summary>
    public class ConfigurationElement
    {
        internal readonly XmlElement Element;

        internal ConfigurationElement(XmlElement element)
        {
            this.Element = element;
        }

        public ConfigurationAttributeCollection Attributes
        {
            get
            {
                return new ConfigurationAttributeCollection(this.Element);
            }
        }

        public void SetAttributeValue(string attributeName, object value)
        {
            this.Attributes[attributeName].Value = value;
        }
    }

    public class ConfigurationAttributeCollection
    {
        private readonly XmlElement element;

        internal ConfigurationAttributeCollection(XmlElement element)
        {
            this.element = element;
        }

        public ConfigurationAttribute this[string name]
        {
            get
            {
                return new ConfigurationAttribute(this.element, name);
            }
        }
    }

    /// <summary>
    /// Value is the attribute's text, null when it is not set; a bool is written as "true" or
    /// "false".
    /// </summary>
    public class ConfigurationAttribute
    {
        private readonly XmlElement element;
        private readonly string name;

        internal ConfigurationAttribute(XmlElement element, string name)
        {
            this.element = element;
            this.name = name;
        }

        public object Value
        {
            get
            {
                return this.element.HasAttribute(this.name) ? this.element.GetAttribute(this.name) : null;
            }
            set
            {
                string text = value is bool ? ((bool)value ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
                this.element.SetAttribute(this.name, text);
            }
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XmlElement element)
            : base(element)
        {
        }

        /// <summary>
        /// The section's own collection: the elements directly under it.
        /// </summary>
        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(this.Element);
        }
    }

    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XmlElement element)
            : base(element)
        {
        }

        public ConfigurationElement CreateElement(string elementTagName)
        {
            return new ConfigurationElement(this.Element.OwnerDocument.CreateElement(elementTagName));
        }

        public ConfigurationElement Add(ConfigurationElement element)
        {
            this.Element.AppendChild(element.Element);
            return element;
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            foreach (XmlNode node in this.Element.ChildNodes)
            {
                if (node is XmlElement)
                {
                    yield return new ConfigurationElement((XmlElement)node);
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
