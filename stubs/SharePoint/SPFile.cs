// Stand-in for SharePoint's files and folders: a web's files, by their web-relative URL, with their bytes and
// properties; a file in a document library has its list item, with its moderation status.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Keeps a web's files in memory by their web-relative URL, with their bytes, times, users and
    /// properties, and reads and writes them as XML elements. A file added under a document
    /// library's root folder gets a list item holding its moderation status, and adding or deleting
    /// a file outside a library is recorded as a change. Folders hold no files themselves: they
    /// list and look up the web's stored files by URL prefix.
    /// </summary>
    public class SPUser
    {
        internal SPUser(string name) { Name = name; }
        internal SPUser(string name, int id) { Name = name; ID = id; }

        public int ID { get; private set; }
        public string Name { get; private set; }
        public string LoginName { get { return Name; } }
        public SPUserToken UserToken { get { return new SPUserToken { Name = Name }; } }

        /// <summary>Whether the current request comes from an anonymous visitor: not authenticated and no LOGON_USER.</summary>
        internal static bool Anonymous
        {
            get
            {
                HttpContext context = HttpContext.Current;
                return context != null && !(context.User != null && context.User.Identity.IsAuthenticated) && string.IsNullOrEmpty(context.Request.ServerVariables["LOGON_USER"]);
            }
        }

        /// <summary>The user of the current request, or the system account outside one.</summary>
        internal static SPUser Current
        {
            get
            {
                HttpContext context = HttpContext.Current;
                if (context != null && context.User != null && context.User.Identity.IsAuthenticated)
                    return new SPUser(context.User.Identity.Name);
                string logonUser = context == null ? null : context.Request.ServerVariables["LOGON_USER"];
                return new SPUser(string.IsNullOrEmpty(logonUser) ? "System Account" : logonUser);
            }
        }
    }

    public class SPUserToken
    {
        internal string Name;

        /// <summary>
        /// Compares only the user names, ignoring case, where SharePoint compares the tokens
        /// themselves.
        /// </summary>
        public bool CompareUser(SPUserToken userTokenCheck) { return string.Equals(Name, userTokenCheck.Name, StringComparison.OrdinalIgnoreCase); }
    }

    public class SPFile
    {
        public enum SPCheckOutStatus { None, ShortTerm, LongTerm }

        internal byte[] Content;
        private readonly Hashtable properties = new Hashtable();

        internal SPFile(SPWeb web, string url) { Web = web; Url = url; }

        public SPWeb Web { get; private set; }

        /// <summary>The URL relative to its web.</summary>
        public string Url { get; private set; }
        public string Name { get { return Url.Substring(Url.LastIndexOf('/') + 1); } }
        public string ServerRelativeUrl { get { return Web.ServerRelativeUrl.TrimEnd('/') + "/" + Url; } }
        public bool Exists { get { return Content != null; } }
        public Hashtable Properties { get { return properties; } }
        public SPCheckOutStatus CheckOutStatus { get; private set; }
        public SPFolder ParentFolder { get { return new SPFolder(Web, Url.Substring(0, Math.Max(0, Url.LastIndexOf('/')))); } }

        private DateTime timeLastModified;
        public DateTime TimeLastModified
        {
            get { EnsureExists(); return timeLastModified; }
            internal set { timeLastModified = value; }
        }

        private SPUser modifiedBy;
        public SPUser ModifiedBy
        {
            get { EnsureExists(); return modifiedBy; }
            internal set { modifiedBy = value; }
        }

        /// <summary>The document library item of this file; null outside a library.</summary>
        public SPListItem Item
        {
            get
            {
                foreach (SPList list in Web.Lists)
                    foreach (SPListItem item in list.StoredItems)
                        if (string.Equals(item.FileUrl, Url, StringComparison.OrdinalIgnoreCase))
                            return item;
                return null;
            }
        }

        private void EnsureExists()
        {
            if (!Exists)
                throw new FileNotFoundException("The file " + ServerRelativeUrl + " does not exist.");
        }

        public byte[] OpenBinary() { EnsureExists(); return (byte[])Content.Clone(); }

        public Stream OpenBinaryStream() { return new MemoryStream(OpenBinary()); }

        /// <summary>Replaces the file's bytes with what the stream holds from its position on.</summary>
        public void SaveBinary(Stream file)
        {
            EnsureExists();
            MemoryStream content = new MemoryStream();
            file.CopyTo(content);
            Content = content.ToArray();
            TimeLastModified = DateTime.UtcNow;
            ModifiedBy = SPUser.Current;
        }

        /// <summary>The file's id: the same for every object of this file.</summary>
        public Guid UniqueId { get { return StableId.Of(Web.ID + "/" + Url); } }

        public DateTime TimeCreated { get; internal set; }
        public SPUser Author { get; internal set; }
        /// <summary>
        /// Always an empty new list, so a file here has no version history and anything added to
        /// the list is lost.
        /// </summary>
        public List<SPFileVersion> Versions { get { return new List<SPFileVersion>(); } }

        /// <summary>
        /// Does nothing, where SharePoint saves the file's changes here; in this stub property and
        /// item changes already take effect at once.
        /// </summary>
        public void Update() { }

        public void Delete()
        {
            SPListItem item = Item;
            if (item != null) item.Delete();
            else SPChange.Record(Web.Site, new SPChangeFile { ObjectUniqueId = UniqueId }, SPChangeType.Delete, Web, ServerRelativeUrl, DateTime.UtcNow);
            Web.StoredFiles.Remove(Web.FindFile(Url));
        }

        /// <summary>
        /// Checks out even when another user already has the file checked out.
        /// </summary>
        public void CheckOut() { CheckOutStatus = SPCheckOutStatus.LongTerm; CheckedOutBy = SPUser.Current; }

        /// <summary>
        /// The comment is ignored and no version is created, unlike SharePoint.
        /// </summary>
        public void CheckIn(string comment) { CheckOutStatus = SPCheckOutStatus.None; CheckedOutBy = null; }

        public SPUser CheckedOutBy { get; private set; }

        /// <summary>
        /// The comment is ignored; in a library the item is marked approved (status 0) with no
        /// check of its current state.
        /// </summary>
        public void Approve(string comment)
        {
            if (Item != null) Item["_ModerationStatus"] = 0;
        }

        /// <summary>Publishes the major version; in a moderated library it then waits for approval unless approved.</summary>
        public void Publish(string comment)
        {
            if (Item != null && Item.ParentList.EnableModeration && !Equals(Item["_ModerationStatus"], 0))
                Item["_ModerationStatus"] = 2;
        }

        internal static SPFile Load(XElement element, SPWeb web)
        {
            SPFile file = new SPFile(web, (string)element.Attribute("Url"));
            file.Content = element.Attribute("Text") != null ? Encoding.UTF8.GetBytes((string)element.Attribute("Text")) : Convert.FromBase64String(element.Nodes().OfType<XText>().First().Value);
            file.TimeLastModified = (DateTime?)element.Attribute("TimeLastModified") ?? DateTime.UtcNow;
            file.ModifiedBy = new SPUser((string)element.Attribute("ModifiedBy") ?? "System Account");
            file.TimeCreated = (DateTime?)element.Attribute("TimeCreated") ?? file.TimeLastModified;
            file.Author = new SPUser((string)element.Attribute("Author") ?? file.ModifiedBy.Name);
            if (element.Attribute("CheckedOutBy") != null)
            {
                file.CheckOutStatus = SPCheckOutStatus.LongTerm;
                file.CheckedOutBy = new SPUser((string)element.Attribute("CheckedOutBy"));
            }
            foreach (XElement property in element.Elements("Property"))
                file.properties[(string)property.Attribute("Name")] = Convert.ChangeType((string)property.Attribute("Value"), Type.GetType((string)property.Attribute("Type")), CultureInfo.InvariantCulture);
            return file;
        }

        internal XElement Save()
        {
            XElement element = new XElement("File", new XAttribute("Url", Url), new XAttribute("TimeLastModified", TimeLastModified),
                new XAttribute("ModifiedBy", ModifiedBy.Name), new XAttribute("TimeCreated", TimeCreated), new XAttribute("Author", Author.Name), Convert.ToBase64String(Content));
            if (CheckedOutBy != null) element.Add(new XAttribute("CheckedOutBy", CheckedOutBy.Name));
            foreach (DictionaryEntry property in properties)
                element.Add(new XElement("Property", new XAttribute("Name", property.Key), new XAttribute("Type", property.Value.GetType().FullName),
                    new XAttribute("Value", Convert.ToString(property.Value, CultureInfo.InvariantCulture))));
            return element;
        }
    }

    public class SPFolder
    {
        private readonly SPWeb web;

        internal SPFolder(SPWeb web, string url) { this.web = web; Files = new SPFileCollection(web, url); Url = url; }

        public SPWeb ParentWeb { get { return web; } }

        /// <summary>The URL relative to its web; "" for the root folder.</summary>
        public string Url { get; private set; }
        public string Name { get { return Url.Substring(Url.LastIndexOf('/') + 1); } }
        public string ServerRelativeUrl { get { return web.ServerRelativeUrl.TrimEnd('/') + "/" + Url; } }
        public SPFileCollection Files { get; private set; }
        public SPFolderCollection SubFolders { get { return web.FoldersIn(Url); } }
        public Guid UniqueId { get { return StableId.Of(web.ID + "/" + Url + "/"); } }

        /// <summary>A folder's item; the stand-in keeps none for folders.</summary>
        public SPListItem Item { get { return null; } }

        /// <summary>The folder's properties: when it was last changed (its web's or list's creation here) and by whom.</summary>
        public System.Collections.Hashtable Properties
        {
            get
            {
                System.Collections.Hashtable properties = new System.Collections.Hashtable();
                SPList list = web.Lists.Find(delegate(SPList l) { return string.Equals(l.RootFolder.Url, Url, StringComparison.OrdinalIgnoreCase); });
                properties["vti_timelastmodified"] = list != null ? list.Created : web.Created;
                properties["vti_modifiedby"] = list != null ? list.Author.Name : web.Author.Name;
                return properties;
            }
        }

        /// <summary>The page the folder opens with (the root folder's is the web's welcome page).</summary>
        public string WelcomePage
        {
            get { return Url.Length == 0 ? web.WelcomePage : null; }
            // Only the root folder's welcome page is set, where SharePoint lets any folder have
            // one.
            set { if (Url.Length == 0) web.WelcomePage = value; }
        }

        /// <summary>
        /// Does nothing, where SharePoint saves the folder's changes here.
        /// </summary>
        public void Update() { }

        public bool Exists
        {
            get
            {
                if (Url.Length == 0 || web.Folders_.Contains(Url.ToLowerInvariant())) return true;
                foreach (SPList list in web.Lists)
                    if (string.Equals(list.RootFolder.Url, Url, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }

        public SPFolder ParentFolder
        {
            get { return Url.Length == 0 ? null : new SPFolder(web, Url.Substring(0, Math.Max(0, Url.LastIndexOf('/')))); }
        }
    }

    public class SPFolderCollection : List<SPFolder>
    {
        private readonly SPWeb web;
        private readonly string folder;

        internal SPFolderCollection(SPWeb web, string folder) { this.web = web; this.folder = folder; }

        public SPFolder Add(string url)
        {
            string added = (folder.Length > 0 ? folder + "/" : "") + url;
            web.Folders_.Add(added.ToLowerInvariant());
            return new SPFolder(web, added);
        }
    }

    public class SPFileCollection : IEnumerable<SPFile>
    {
        private readonly SPWeb web;
        private readonly string folder;

        internal SPFileCollection(SPWeb web, string folder) { this.web = web; this.folder = folder; }

        /// <summary>The file of this folder with that name; ArgumentException when there is none.</summary>
        public SPFile this[string urlOfFile]
        {
            get
            {
                SPFile file = web.FindFile((folder.Length > 0 ? folder + "/" : "") + urlOfFile);
                if (file == null)
                    throw new ArgumentException("The file " + urlOfFile + " does not exist.");
                return file;
            }
        }

        public SPFile Add(string urlOfFile, Stream file, bool overwrite)
        {
            MemoryStream content = new MemoryStream();
            file.CopyTo(content);
            return Add(urlOfFile, content.ToArray(), overwrite);
        }

        /// <summary>Adds the file (a name in this folder, or a server-relative URL); in a document library it gets its item.</summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            string url = urlOfFile.StartsWith("/") ? web.WebRelative(urlOfFile) : (folder.Length > 0 ? folder + "/" : "") + urlOfFile;
            SPFile existing = web.FindFile(url);
            if (existing != null && !overwrite)
                throw new SPException("A file with the name " + url + " already exists.");
            if (existing != null)
                web.StoredFiles.Remove(existing);
            SPFile added = new SPFile(web, url);
            DateTime now = DateTime.UtcNow;
            added.Content = (byte[])file.Clone();
            added.TimeLastModified = now;
            added.ModifiedBy = SPUser.Current;
            added.TimeCreated = existing != null ? existing.TimeCreated : now;
            added.Author = existing != null ? existing.Author : added.ModifiedBy;
            if (existing != null)
                foreach (DictionaryEntry property in existing.Properties)
                    added.Properties[property.Key] = property.Value;
            web.StoredFiles.Add(added);
            foreach (SPList list in web.Lists)
                if (list.BaseTemplate == SPListTemplateType.DocumentLibrary && url.StartsWith(list.RootFolder.Url + "/", StringComparison.OrdinalIgnoreCase))
                {
                    SPListItem item = added.Item;
                    if (item == null)
                    {
                        item = new SPListItem(list);
                        item.FileUrl = url;
                    }
                    item["_ModerationStatus"] = list.EnableModeration ? 2 : 0;
                    item.Update(now);
                    return added;
                }
            SPChange.Record(web.Site, new SPChangeFile { ObjectUniqueId = added.UniqueId }, existing != null ? SPChangeType.Update : SPChangeType.Add, web, added.ServerRelativeUrl, now);
            return added;
        }

        public IEnumerator<SPFile> GetEnumerator()
        {
            List<SPFile> files = new List<SPFile>();
            foreach (SPFile file in web.StoredFiles)
                if (file.Url.Substring(0, Math.Max(0, file.Url.LastIndexOf('/'))) == folder)
                    files.Add(file);
            return files.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
        public SPException(string message, Exception innerException) : base(message, innerException) { }
    }
}
