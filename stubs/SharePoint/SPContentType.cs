// Stand-in for SharePoint's content types: ids, a web's and a list's content types, and where one is used.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public struct SPContentTypeId
    {
        private readonly string id;

        public SPContentTypeId(string id) { this.id = id.ToUpperInvariant(); }

        /// <summary>Whether this id is the other's or derives from it.</summary>
        public bool IsChildOf(SPContentTypeId id) { return this.id.StartsWith(id.id, StringComparison.Ordinal); }

        public override string ToString() { return id; }
    }

    public class SPContentType
    {
        internal SPContentType(SPContentTypeId id, string name) { Id = id; Name = name; }

        public SPContentTypeId Id { get; private set; }
        public string Name { get; private set; }
        internal SPWeb Web { get; private set; }

        internal static SPContentType Load(XElement element, SPWeb web)
        {
            SPContentType type = new SPContentType(new SPContentTypeId((string)element.Attribute("Id")), (string)element.Attribute("Name"));
            type.Web = web;
            return type;
        }

        internal XElement Save()
        {
            return new XElement("ContentType", new XAttribute("Id", Id), new XAttribute("Name", Name));
        }
    }

    public class SPContentTypeCollection : List<SPContentType>
    {
        public SPContentType this[SPContentTypeId id]
        {
            get { return Find(delegate(SPContentType type) { return type.Id.ToString() == id.ToString(); }); }
        }

        public SPContentType this[string name]
        {
            get { return Find(delegate(SPContentType type) { return type.Name == name; }); }
        }
    }

    /// <summary>A web or list of the site collection that uses a content type or one derived from it.</summary>
    public class SPContentTypeUsage
    {
        private SPContentTypeUsage(string url, bool isUrlToList) { Url = url; IsUrlToList = isUrlToList; }

        public string Url { get; private set; }
        public bool IsUrlToList { get; private set; }

        public static IList<SPContentTypeUsage> GetUsages(SPContentType contentType)
        {
            List<SPContentTypeUsage> usages = new List<SPContentTypeUsage>();
            foreach (SPWeb web in contentType.Web.Site.Webs)
            {
                foreach (SPContentType type in web.ContentTypes)
                    if (type != contentType && type.Id.IsChildOf(contentType.Id))
                        usages.Add(new SPContentTypeUsage(web.ServerRelativeUrl, false));
                foreach (SPList list in web.Lists)
                    foreach (SPContentType type in list.ContentTypes)
                        if (type.Id.IsChildOf(contentType.Id))
                            usages.Add(new SPContentTypeUsage(list.RootFolder.ServerRelativeUrl, true));
            }
            return usages;
        }
    }
}
