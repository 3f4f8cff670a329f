// Stand-in for SharePoint's users and groups: the site collection's groups (kept in the root web) and their users.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPGroup
    {
        private readonly SPUserCollection users = new SPUserCollection();

        public int ID { get; internal set; }
        public string Name { get; internal set; }
        public SPUserCollection Users { get { return users; } }

        public bool ContainsCurrentUser
        {
            get
            {
                string name = SPUser.Current.Name;
                return users.Exists(delegate(SPUser user) { return string.Equals(user.Name, name, StringComparison.OrdinalIgnoreCase); });
            }
        }

        internal static SPGroup Load(XElement element)
        {
            SPGroup group = new SPGroup();
            group.ID = (int)element.Attribute("ID");
            group.Name = (string)element.Attribute("Name");
            foreach (XElement user in element.Elements("User"))
                group.users.Add(new SPUser((string)user.Attribute("Name"), (int?)user.Attribute("ID") ?? 0));
            return group;
        }

        internal XElement Save()
        {
            XElement element = new XElement("Group", new XAttribute("ID", ID), new XAttribute("Name", Name));
            foreach (SPUser user in users)
                element.Add(new XElement("User", new XAttribute("ID", user.ID), new XAttribute("Name", user.Name)));
            return element;
        }
    }

    public class SPGroupCollection : List<SPGroup>
    {
        internal SPGroupCollection() { }
        internal SPGroupCollection(IEnumerable<SPGroup> groups) : base(groups) { }

        public SPGroup this[string name]
        {
            get
            {
                SPGroup group = Find(delegate(SPGroup g) { return string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase); });
                if (group == null)
                    throw new SPException("Group cannot be found.");
                return group;
            }
        }

        public SPGroup GetByID(int id)
        {
            SPGroup group = Find(delegate(SPGroup g) { return g.ID == id; });
            if (group == null)
                throw new SPException("Group cannot be found.");
            return group;
        }
    }

    public class SPUserCollection : List<SPUser>
    {
        public SPUser GetByID(int id)
        {
            SPUser user = Find(delegate(SPUser u) { return u.ID == id; });
            if (user == null)
                throw new SPException("User cannot be found.");
            return user;
        }
    }

    /// <summary>A version of a file or item; the stand-in keeps no version history.</summary>
    public class SPFileVersion
    {
        public DateTime Created { get; internal set; }
        public SPUser CreatedBy { get; internal set; }
        public SPFileLevel Level { get; internal set; }
        public string VersionLabel { get; internal set; }
    }

    public enum SPFileLevel { Published = 1, Draft = 2, Checkout = 255 }

    public class SPListItemVersion
    {
        internal SPListItemVersion(DateTime created, string createdBy, string label)
        {
            Created = created;
            CreatedBy = new SPFieldLookupValue("0;#" + createdBy);
            VersionLabel = label;
            // Every version is marked Published, whatever the list's moderation or minor version
            // settings. In SharePoint a draft version has the Draft level.
            Level = SPFileLevel.Published;
        }

        public DateTime Created { get; internal set; }
        public SPFieldLookupValue CreatedBy { get; internal set; }
        public SPFileLevel Level { get; internal set; }
        public string VersionLabel { get; internal set; }
    }

    /// <summary>A list view: the default view of every list.</summary>
    public class SPView
    {
        internal SPView(Guid id, string title, string serverRelativeUrl) { ID = id; Title = title; ServerRelativeUrl = serverRelativeUrl; }
        internal SPView(Guid id, string title, string serverRelativeUrl, string query) : this(id, title, serverRelativeUrl) { Query = query; }

        public Guid ID { get; private set; }
        public string Title { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public string Query { get; private set; }
    }

    public class SPViewCollection : List<SPView>
    {
        public enum SPViewType { Html, Grid, Calendar, Recurrence, Chart, Gantt }

        private readonly SPList list;

        internal SPViewCollection(SPList list) { this.list = list; }

        /// <summary>Adds a view with its query (fields, row limit and paging are the stand-in's to ignore).</summary>
        public SPView Add(string strViewName, System.Collections.Specialized.StringCollection strCollViewFields, string strQuery, uint iRowLimit,
            bool bPaged, bool bMakeViewDefault, SPViewType type, bool bPersonalView)
        {
            SPView view = new SPView(Guid.NewGuid(), strViewName, list.RootFolder.ServerRelativeUrl + "/" + strViewName.Replace(" ", "") + ".aspx", strQuery);
            // The view goes into the list's own store, not into this collection, so only a fresh
            // read of the list's Views shows it. In SharePoint the collection it was added to
            // includes it.
            list.AddedViews.Add(view);
            return view;
        }

        public SPView this[Guid id]
        {
            get
            {
                SPView view = Find(delegate(SPView v) { return v.ID == id; });
                if (view == null)
                    throw new ArgumentException("The view does not exist.");
                return view;
            }
        }
    }

    internal static class StableId
    {
        /// <summary>The same id for the same object every time the farm is loaded.</summary>
        public static Guid Of(string key)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key.ToLowerInvariant())));
        }
    }
}
