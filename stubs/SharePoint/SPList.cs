// Stand-in for SharePoint's lists: a web's lists with their root folder and content types.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPList
    {
        private readonly SPContentTypeCollection contentTypes = new SPContentTypeCollection();

        public Guid ID { get; private set; }
        public string Title { get; set; }
        public SPWeb ParentWeb { get; private set; }
        public SPFolder RootFolder { get; private set; }
        public SPContentTypeCollection ContentTypes { get { return contentTypes; } }

        internal static SPList Load(XElement element, SPWeb web)
        {
            SPList list = new SPList();
            list.ID = new Guid((string)element.Attribute("Id"));
            list.Title = (string)element.Attribute("Title");
            list.ParentWeb = web;
            list.RootFolder = new SPFolder(web, (string)element.Attribute("Url"));
            foreach (XElement type in element.Elements("ContentType"))
                list.contentTypes.Add(SPContentType.Load(type, web));
            return list;
        }

        internal XElement Save()
        {
            XElement element = new XElement("List", new XAttribute("Id", ID), new XAttribute("Title", Title), new XAttribute("Url", RootFolder.Url));
            foreach (SPContentType type in contentTypes)
                element.Add(type.Save());
            return element;
        }
    }

    public class SPListCollection : List<SPList>
    {
        public SPList this[string title]
        {
            get
            {
                SPList list = Find(delegate(SPList l) { return string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase); });
                if (list == null)
                    throw new ArgumentException("List '" + title + "' does not exist at this web.");
                return list;
            }
        }
    }
}
