// Stand-in for SharePoint's content types: ids, a web's and a list's content types with their fields, and where
// one is used.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public struct SPContentTypeId
    {
        private readonly string id;

        /// <summary>
        /// The id is only recased here. SharePoint's constructor rejects a string that is not a
        /// valid content type id with an ArgumentException, while this stub accepts any string of
        /// two or more characters.
        /// </summary>
        public SPContentTypeId(string id) { this.id = id.Substring(0, 2).ToLowerInvariant() + id.Substring(2).ToUpperInvariant(); }

        /// <summary>Whether this id is the other's or derives from it.</summary>
        public bool IsChildOf(SPContentTypeId id) { return this.id.StartsWith(id.id, StringComparison.Ordinal); }

        public static bool operator ==(SPContentTypeId a, SPContentTypeId b) { return a.id == b.id; }
        public static bool operator !=(SPContentTypeId a, SPContentTypeId b) { return a.id != b.id; }
        public override bool Equals(object obj) { return obj is SPContentTypeId && ((SPContentTypeId)obj).id == id; }
        public override int GetHashCode() { return (id ?? "").GetHashCode(); }
        public override string ToString() { return id; }
    }

    public class SPContentType
    {
        internal readonly List<string> FieldRefs = new List<string>();

        internal SPContentType(SPContentTypeId id, string name, SPWeb web) { Id = id; Name = name; Web = web; }

        public SPContentTypeId Id { get; private set; }
        public string Name { get; private set; }
        internal SPWeb Web { get; private set; }

        /// <summary>The content type this one derives from: a list's from the site content type it was added as.</summary>
        public SPContentType Parent { get; internal set; }

        internal XElement Save()
        {
            XElement element = new XElement("ContentType", new XAttribute("Id", Id), new XAttribute("Name", Name));
            if (Parent != null)
                element.Add(new XAttribute("Parent", Parent.Id));
            foreach (string field in FieldRefs)
                element.Add(new XElement("FieldRef", new XAttribute("Name", field)));
            return element;
        }
    }

    /// <summary>A web's or a list's content types; a site content type added to a list comes in as a child with its fields.</summary>
    public class SPContentTypeCollection : List<SPContentType>
    {
        private readonly SPWeb web;
        private readonly SPList list;

        internal SPContentTypeCollection(SPWeb web, SPList list) { this.web = web; this.list = list; }

        public SPContentType this[SPContentTypeId id]
        {
            get { return Find(delegate(SPContentType type) { return type.Id == id; }); }
        }

        public SPContentType this[string name]
        {
            get { return Find(delegate(SPContentType type) { return type.Name == name; }); }
        }

        /// <summary>
        /// There is no duplicate check here. SharePoint throws an SPException when the content type
        /// is already in the collection, while this stub adds it again.
        /// </summary>
        public new SPContentType Add(SPContentType contentType)
        {
            SPContentType added = contentType;
            if (list != null)
            {
                added = new SPContentType(new SPContentTypeId(contentType.Id + "00" + Guid.NewGuid().ToString("N")), contentType.Name, web);
                added.Parent = contentType;
                added.FieldRefs.AddRange(contentType.FieldRefs);
                foreach (string name in contentType.FieldRefs)
                    if (!list.Fields.ContainsField(name))
                        list.Fields.Add(web.FindSiteColumn(name));
            }
            base.Add(added);
            return added;
        }

        /// <summary>
        /// Nothing here blocks deleting a content type that is still in use, which SharePoint
        /// refuses with an SPException. An id not in the collection is passed to Remove as null and
        /// nothing is removed.
        /// </summary>
        public void Delete(SPContentTypeId id)
        {
            Remove(this[id]);
        }

        internal void Load(XElement element)
        {
            SPContentType type = new SPContentType(new SPContentTypeId((string)element.Attribute("Id")), (string)element.Attribute("Name"), web);
            if (element.Attribute("Parent") != null)
                type.Parent = web.FindSiteContentType(new SPContentTypeId((string)element.Attribute("Parent")));
            foreach (XElement field in element.Elements("FieldRef"))
                type.FieldRefs.Add((string)field.Attribute("Name"));
            base.Add(type);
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
