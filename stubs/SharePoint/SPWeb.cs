// Stand-in for SharePoint's web (site): its URL, title and property bags.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPWeb : IDisposable
    {
        private readonly Hashtable allProperties = new Hashtable();
        private readonly SPPropertyBag properties = new SPPropertyBag();
        private readonly SPContentTypeCollection contentTypes = new SPContentTypeCollection();
        private readonly SPListCollection lists = new SPListCollection();
        internal readonly List<SPFile> StoredFiles = new List<SPFile>();

        public Guid ID { get; private set; }
        public string Title { get; set; }
        public string ServerRelativeUrl { get; private set; }
        public SPSite Site { get; private set; }
        public Hashtable AllProperties { get { return allProperties; } }
        public SPPropertyBag Properties { get { return properties; } }

        public SPContentTypeCollection ContentTypes { get { return contentTypes; } }
        public SPListCollection Lists { get { return lists; } }
        public SPFolder RootFolder { get { return new SPFolder(this, ""); } }

        public string Url
        {
            get { return Site.WebApplication.Url.TrimEnd('/') + ServerRelativeUrl.TrimEnd('/'); }
        }

        /// <summary>The web this one is below; null for the root web.</summary>
        public SPWeb ParentWeb
        {
            get
            {
                SPWeb parent = null;
                foreach (SPWeb web in Site.Webs)
                    if (web != this && SPSite.IsBelow(ServerRelativeUrl, web.ServerRelativeUrl) && (parent == null || web.ServerRelativeUrl.Length > parent.ServerRelativeUrl.Length))
                        parent = web;
                return parent;
            }
        }

        internal SPFile FindFile(string url)
        {
            url = WebRelative(url);
            return StoredFiles.Find(delegate(SPFile file) { return string.Equals(file.Url, url, StringComparison.OrdinalIgnoreCase); });
        }

        // A web-relative URL from a web-relative or server-relative one.
        private string WebRelative(string url)
        {
            string web = ServerRelativeUrl.TrimEnd('/') + "/";
            return url.StartsWith(web, StringComparison.OrdinalIgnoreCase) ? url.Substring(web.Length) : url.TrimStart('/');
        }

        /// <summary>The file at the URL (web-relative or server-relative).</summary>
        public SPFile GetFile(string strUrl)
        {
            SPFile file = FindFile(strUrl);
            if (file == null)
                throw new FileNotFoundException("The file " + strUrl + " does not exist.");
            return file;
        }

        public string GetFileAsString(string strUrl)
        {
            return Encoding.UTF8.GetString(GetFile(strUrl).Content);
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
            foreach (XElement type in element.Elements("ContentType"))
                web.contentTypes.Add(SPContentType.Load(type, web));
            foreach (XElement list in element.Elements("List"))
                web.lists.Add(SPList.Load(list, web));
            foreach (XElement file in element.Elements("File"))
                web.StoredFiles.Add(SPFile.Load(file, web));
            return web;
        }

        internal XElement Save()
        {
            XElement element = new XElement("Web", new XAttribute("Id", ID), new XAttribute("Url", ServerRelativeUrl), new XAttribute("Title", Title ?? ""));
            foreach (DictionaryEntry property in allProperties)
                element.Add(new XElement("Property", new XAttribute("Name", property.Key), new XAttribute("Value", property.Value ?? "")));
            foreach (DictionaryEntry property in properties)
                element.Add(new XElement("BagProperty", new XAttribute("Name", property.Key), new XAttribute("Value", property.Value ?? "")));
            foreach (SPContentType type in contentTypes)
                element.Add(type.Save());
            foreach (SPList list in lists)
                element.Add(list.Save());
            foreach (SPFile file in StoredFiles)
                element.Add(file.Save());
            return element;
        }
    }

    public class SPPropertyBag : StringDictionary
    {
        public void Update() { }
    }
}
