// Stand-in for SharePoint's web (site): its URL, title and property bags.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPWeb : IDisposable
    {
        private readonly Hashtable allProperties = new Hashtable();
        private readonly SPPropertyBag properties = new SPPropertyBag();
        private readonly SPContentTypeCollection contentTypes;
        private readonly SPListCollection lists;
        private readonly SPFieldCollection fields = new SPFieldCollection(null);
        internal readonly List<SPFile> StoredFiles = new List<SPFile>();
        internal readonly List<string> Folders_ = new List<string>();

        internal SPWeb()
        {
            contentTypes = new SPContentTypeCollection(this, null);
            lists = new SPListCollection(this);
        }

        public Guid ID { get; private set; }
        public string Title { get; set; }
        public string ServerRelativeUrl { get; private set; }
        public SPSite Site { get; private set; }
        public Hashtable AllProperties { get { return allProperties; } }
        public SPPropertyBag Properties { get { return properties; } }

        public SPContentTypeCollection ContentTypes { get { return contentTypes; } }
        public SPListCollection Lists { get { return lists; } }
        public SPFieldCollection Fields { get { return fields; } }
        public bool AllowUnsafeUpdates { get; set; }
        public SPFolder RootFolder { get { return new SPFolder(this, ""); } }
        public SPFileCollection Files { get { return RootFolder.Files; } }

        /// <summary>The last part of the web's URL; "" for the root web.</summary>
        public string Name { get { return ServerRelativeUrl.TrimEnd('/').Substring(ServerRelativeUrl.TrimEnd('/').LastIndexOf('/') + 1); } }
        public bool Exists { get { return Site != null; } }
        public bool AllowAnonymousAccess { get; set; }
        /// <summary>The request's user; null for an anonymous visitor (no LOGON_USER).</summary>
        public SPUser CurrentUser
        {
            get { return SPUser.Anonymous ? null : SPUser.Current; }
        }
        public DateTime Created { get; private set; }
        public SPUser Author { get; private set; }

        /// <summary>The site collection's groups.</summary>
        public SPGroupCollection Groups { get { return Site.RootWeb.SiteGroups; } }
        public SPGroupCollection SiteGroups { get { return Site.RootWeb.groups; } }
        private readonly SPGroupCollection groups = new SPGroupCollection();

        public SPUserCollection AllUsers
        {
            get
            {
                SPUserCollection users = new SPUserCollection();
                foreach (SPGroup group in SiteGroups)
                    foreach (SPUser user in group.Users)
                        if (!users.Exists(delegate(SPUser u) { return u.ID == user.ID; }))
                            users.Add(user);
                return users;
            }
        }

        /// <summary>The folder at the URL (web-relative or server-relative).</summary>
        public SPFolder GetFolder(string strUrl)
        {
            return new SPFolder(this, WebRelative(strUrl).TrimEnd('/'));
        }

        /// <summary>The web's top-level folders.</summary>
        public SPFolderCollection Folders { get { return FoldersIn(""); } }

        /// <summary>The folders right below a folder ("" for the web's top level).</summary>
        internal SPFolderCollection FoldersIn(string parent)
        {
            SPFolderCollection folders = new SPFolderCollection(this, parent);
            string prefix = parent.Length > 0 ? parent + "/" : "";
            List<string> paths = new List<string>();
            foreach (SPList list in lists) paths.Add(list.RootFolder.Url);
            paths.AddRange(Folders_);
            foreach (SPFile file in StoredFiles) paths.Add(file.Url.Substring(0, Math.Max(0, file.Url.LastIndexOf('/'))));
            foreach (string path in paths)
                if (path.Length > prefix.Length && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    string name = path.Substring(0, prefix.Length) + path.Substring(prefix.Length).Split('/')[0];
                    if (!folders.Exists(delegate(SPFolder f) { return string.Equals(f.Url, name, StringComparison.OrdinalIgnoreCase); }))
                        folders.Add(new SPFolder(this, name));
                }
            return folders;
        }

        public SPFolder GetFolder(Guid uniqueId)
        {
            foreach (SPList list in lists)
                if (list.RootFolder.UniqueId == uniqueId) return list.RootFolder;
            foreach (string folder in Folders_)
                if (new SPFolder(this, folder).UniqueId == uniqueId) return new SPFolder(this, folder);
            throw new FileNotFoundException("The folder does not exist.");
        }

        public SPFile GetFile(Guid uniqueId)
        {
            SPFile file = StoredFiles.Find(delegate(SPFile f) { return f.UniqueId == uniqueId; });
            if (file == null)
                throw new FileNotFoundException("The file does not exist.");
            return file;
        }

        /// <summary>The authentication mode of the web application's web.config.</summary>
        public System.Web.Configuration.AuthenticationMode AuthenticationMode
        {
            get { return ((System.Web.Configuration.AuthenticationSection)System.Web.Configuration.WebConfigurationManager.GetSection("system.web/authentication")).Mode; }
        }
        internal string WelcomePage;
        private CultureInfo locale = new CultureInfo(1033);

        public CultureInfo Locale
        {
            get { return locale; }
            set { locale = value; }
        }

        /// <summary>The webs directly below this one.</summary>
        public SPWebCollection Webs
        {
            get
            {
                SPWebCollection webs = new SPWebCollection(this);
                foreach (SPWeb web in Site.Webs)
                    if (web.ParentWeb == this)
                        webs.Add(web);
                return webs;
            }
        }

        public string Url
        {
            get { return Site.WebApplication.Url.TrimEnd('/') + ServerRelativeUrl.TrimEnd('/'); }
        }

        /// <summary>The web this one is below; null for the root web.</summary>
        public Guid ParentWebId { get { return ParentWeb == null ? Guid.Empty : ParentWeb.ID; } }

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

        /// <summary>The list whose root folder is at (or holds) the server-relative URL; FileNotFoundException when there is none.</summary>
        public SPList GetList(string strUrl)
        {
            foreach (SPList list in lists)
                if (SPSite.IsBelow(strUrl.TrimEnd('/'), list.RootFolder.ServerRelativeUrl))
                    return list;
            throw new FileNotFoundException("The list " + strUrl + " does not exist.");
        }

        /// <summary>Stand-in only: what SharePoint does with a feature's element manifest on this web, its site columns and content types.</summary>
        public void ProvisionElements(XElement elements)
        {
            XNamespace sp = "http://schemas.microsoft.com/sharepoint/";
            foreach (XElement field in elements.Elements(sp + "Field"))
                if (!fields.ContainsField((string)field.Attribute("Name")))
                    fields.Load(field);
            foreach (XElement type in elements.Elements(sp + "ContentType"))
                if (contentTypes[(string)type.Attribute("Name")] == null)
                {
                    SPContentType contentType = new SPContentType(new SPContentTypeId((string)type.Attribute("ID")), (string)type.Attribute("Name"), this);
                    foreach (XElement field in type.Descendants(sp + "FieldRef"))
                        contentType.FieldRefs.Add((string)field.Attribute("Name"));
                    contentTypes.Add(contentType);
                }
        }

        // A site column of this web or a parent web.
        internal SPField FindSiteColumn(string name)
        {
            for (SPWeb web = this; web != null; web = web.ParentWeb)
                if (web.fields.ContainsField(name))
                    return web.fields[name];
            throw new ArgumentException("Field " + name + " does not exist.");
        }

        internal SPContentType FindSiteContentType(SPContentTypeId id)
        {
            for (SPWeb web = this; web != null; web = web.ParentWeb)
                if (web.contentTypes[id] != null)
                    return web.contentTypes[id];
            return null;
        }

        internal SPFile FindFile(string url)
        {
            url = WebRelative(url);
            return StoredFiles.Find(delegate(SPFile file) { return string.Equals(file.Url, url, StringComparison.OrdinalIgnoreCase); });
        }

        // A web-relative URL from a web-relative or server-relative one.
        internal string WebRelative(string url)
        {
            if (url.Contains("://"))
                url = Uri.UnescapeDataString(new Uri(url).AbsolutePath);
            string web = ServerRelativeUrl.TrimEnd('/') + "/";
            return url.StartsWith(web, StringComparison.OrdinalIgnoreCase) ? url.Substring(web.Length) : url.TrimStart('/');
        }

        /// <summary>The file at the URL (web-relative or server-relative); one that is not there has Exists false.</summary>
        public SPFile GetFile(string strUrl)
        {
            return FindFile(strUrl) ?? new SPFile(this, WebRelative(strUrl));
        }

        public string GetFileAsString(string strUrl)
        {
            return Encoding.UTF8.GetString(GetFile(strUrl).OpenBinary());
        }

        /// <summary>
        /// Does nothing in this stub, unlike SharePoint, where Update writes the web's changed
        /// properties to the content database; here changes stay only in this object until Save
        /// turns them into XML.
        /// </summary>
        public void Update() { }

        /// <summary>The item of the file or list item (Lists/X/ID_.000) at the URL.</summary>
        public SPListItem GetListItem(string strUrl)
        {
            SPFile file = GetFile(strUrl);
            if (file.Exists && file.Item != null) return file.Item;
            foreach (SPList list in lists)
                foreach (SPListItem item in list.StoredItems)
                    if (string.Equals(item.Url, WebRelative(strUrl), StringComparison.OrdinalIgnoreCase)) return item;
            throw new FileNotFoundException("No item at " + strUrl + ".");
        }

        /// <summary>Runs a batch of methods; the stand-in knows Cmd Delete of an item (SetList, SetVar ID).</summary>
        public string ProcessBatchData(string strBatchData)
        {
            XElement batch = XElement.Parse(strBatchData);
            StringBuilder result = new StringBuilder("<Results>");
            foreach (XElement method in batch.Elements("Method"))
            {
                SPList list = lists[new Guid(method.Element("SetList").Value)];
                string id = null, command = null;
                foreach (XElement variable in method.Elements("SetVar"))
                    if ((string)variable.Attribute("Name") == "ID") id = variable.Value;
                    else if ((string)variable.Attribute("Name") == "Cmd") command = variable.Value;
                if (command == "Delete")
                    list.StoredItems.Find(delegate(SPListItem item) { return item.ID.ToString() == id; }).Delete();
                // Only Cmd Delete acts in this stub, and every method gets Code 0 whatever
                // happened. SharePoint runs its other batch commands too and reports each method's
                // own result code.
                result.Append("<Result Code=\"0\" />");
            }
            return result.Append("</Results>").ToString();
        }

        /// <summary>
        /// Frees nothing in this stub, unlike SharePoint, where disposing a web releases the
        /// resources it holds.
        /// </summary>
        public void Dispose() { }

        internal static SPWeb Load(XElement element, SPSite site)
        {
            SPWeb web = new SPWeb();
            web.Site = site;
            web.ID = new Guid((string)element.Attribute("Id"));
            web.ServerRelativeUrl = (string)element.Attribute("Url");
            web.Title = (string)element.Attribute("Title");
            web.WelcomePage = (string)element.Attribute("WelcomePage");
            web.AllowAnonymousAccess = (bool?)element.Attribute("AllowAnonymousAccess") ?? false;
            web.Created = (DateTime?)element.Attribute("Created") ?? DateTime.MinValue;
            web.Author = new SPUser((string)element.Attribute("Author") ?? "System Account");
            foreach (XElement group in element.Elements("Group"))
                web.groups.Add(SPGroup.Load(group));
            if (element.Attribute("Locale") != null)
                web.locale = new CultureInfo((int)element.Attribute("Locale"));
            foreach (XElement property in element.Elements("Property"))
                web.allProperties[(string)property.Attribute("Name")] = (string)property.Attribute("Value");
            foreach (XElement property in element.Elements("BagProperty"))
                web.properties[(string)property.Attribute("Name")] = (string)property.Attribute("Value");
            foreach (XElement field in element.Elements("Field"))
                web.fields.Load(field);
            foreach (XElement type in element.Elements("ContentType"))
                web.contentTypes.Load(type);
            foreach (XElement folder in element.Elements("Folder"))
                web.Folders_.Add(((string)folder.Attribute("Url")).ToLowerInvariant());
            foreach (XElement list in element.Elements("List"))
                web.lists.Add(SPList.Load(list, web));
            foreach (XElement file in element.Elements("File"))
                web.StoredFiles.Add(SPFile.Load(file, web));
            return web;
        }

        internal XElement Save()
        {
            XElement element = new XElement("Web", new XAttribute("Id", ID), new XAttribute("Url", ServerRelativeUrl), new XAttribute("Title", Title ?? ""),
                new XAttribute("Locale", locale.LCID));
            if (WelcomePage != null)
                element.Add(new XAttribute("WelcomePage", WelcomePage));
            if (AllowAnonymousAccess)
                element.Add(new XAttribute("AllowAnonymousAccess", true));
            if (Created != DateTime.MinValue)
                element.Add(new XAttribute("Created", Created));
            if (Author.Name != "System Account")
                element.Add(new XAttribute("Author", Author.Name));
            foreach (SPGroup group in groups)
                element.Add(group.Save());
            foreach (DictionaryEntry property in allProperties)
                element.Add(new XElement("Property", new XAttribute("Name", property.Key), new XAttribute("Value", property.Value ?? "")));
            foreach (DictionaryEntry property in properties)
                element.Add(new XElement("BagProperty", new XAttribute("Name", property.Key), new XAttribute("Value", property.Value ?? "")));
            foreach (SPField field in fields)
                element.Add(field.Save());
            foreach (SPContentType type in contentTypes)
                element.Add(type.Save());
            foreach (string folder in Folders_)
                element.Add(new XElement("Folder", new XAttribute("Url", folder)));
            foreach (SPList list in lists)
                element.Add(list.Save());
            foreach (SPFile file in StoredFiles)
                element.Add(file.Save());
            return element;
        }
    }

    /// <summary>A web's sub-webs; an unknown name gives a web whose Exists is false.</summary>
    public class SPWebCollection : List<SPWeb>
    {
        private readonly SPWeb parent;

        internal SPWebCollection(SPWeb parent) { this.parent = parent; }

        public SPWeb this[string name]
        {
            get { return Find(delegate(SPWeb web) { return string.Equals(web.Name, name, StringComparison.OrdinalIgnoreCase); }) ?? new SPWeb(); }
        }
    }

    public class SPPropertyBag : StringDictionary
    {
        /// <summary>Setting null takes the property out, as SharePoint does on Update.</summary>
        public override string this[string key]
        {
            get { return base[key]; }
            set { if (value == null) Remove(key); else base[key] = value; }
        }

        /// <summary>
        /// Persists nothing in this stub, unlike SharePoint, where Update writes the property bag
        /// to the content database.
        /// </summary>
        public void Update() { }

    }
}
