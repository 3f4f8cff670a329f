// Stand-in for SharePoint's web (site): its URL, title and property bags.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPWeb : IDisposable
    {
        private readonly Hashtable allProperties = new Hashtable();
        private readonly SPPropertyBag properties = new SPPropertyBag();

        public Guid ID { get; private set; }
        public string Title { get; set; }
        public string ServerRelativeUrl { get; private set; }
        public SPSite Site { get; private set; }
        public Hashtable AllProperties { get { return allProperties; } }
        public SPPropertyBag Properties { get { return properties; } }

        public string Url
        {
            get { return Site.WebApplication.Url.TrimEnd('/') + ServerRelativeUrl.TrimEnd('/'); }
        }

        public void Update() { }

        public void Dispose() { }

        internal static SPWeb Load(XElement element, SPSite site)
        {
            SPWeb web = new SPWeb();
            web.Site = site;
            web.ID = new Guid((string)element.Attribute("Id"));
            web.ServerRelativeUrl = (string)element.Attribute("Url");
            web.Title = (string)element.Attribute("Title");
            foreach (XElement property in element.Elements("Property"))
                web.allProperties[(string)property.Attribute("Name")] = (string)property.Attribute("Value");
            foreach (XElement property in element.Elements("BagProperty"))
                web.properties[(string)property.Attribute("Name")] = (string)property.Attribute("Value");
            return web;
        }

        internal XElement Save()
        {
            XElement element = new XElement("Web", new XAttribute("Id", ID), new XAttribute("Url", ServerRelativeUrl), new XAttribute("Title", Title ?? ""));
            foreach (DictionaryEntry property in allProperties)
                element.Add(new XElement("Property", new XAttribute("Name", property.Key), new XAttribute("Value", property.Value ?? "")));
            foreach (DictionaryEntry property in properties)
                element.Add(new XElement("BagProperty", new XAttribute("Name", property.Key), new XAttribute("Value", property.Value ?? "")));
            return element;
        }
    }

    public class SPPropertyBag : StringDictionary
    {
        public void Update() { }
    }
}
