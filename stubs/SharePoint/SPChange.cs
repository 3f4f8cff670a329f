// Stand-in for SharePoint's change log: each site collection records its adds, updates and deletes of items, files
// and lists as they happen; GetChanges reads them back through a query.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPChangeType
    {
        Add = 1, Update = 2, Delete = 3, Rename = 4, MoveAway = 5, MoveInto = 6, Restore = 7, RoleAdd = 8, AssignmentAdd = 9,
        SystemUpdate = 10, MemberAdd = 11, MemberDelete = 12, RoleDelete = 13, RoleUpdate = 14, AssignmentDelete = 15, Navigation = 16
    }

    /// <summary>A position in the change log: scope;version;site id;time ticks;change number.</summary>
    public class SPChangeToken
    {
        internal readonly Guid SiteId;
        internal readonly DateTime Time;
        internal readonly long Number;

        public SPChangeToken(string strChangeToken)
        {
            string[] parts = strChangeToken.Split(';');
            SiteId = new Guid(parts[2]);
            Time = new DateTime(long.Parse(parts[3], CultureInfo.InvariantCulture), DateTimeKind.Utc);
            Number = long.Parse(parts[4], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The scope argument is ignored in this stub and scopeId is kept as the site id, and
        /// ToString always writes the same scope and version fields, unlike SharePoint, whose token
        /// keeps the scope it was built with.
        /// </summary>
        public SPChangeToken(SPChangeCollection.CollectionScope scope, Guid scopeId, DateTime startDate)
        {
            SiteId = scopeId;
            Time = startDate;
            Number = -1;
        }

        internal SPChangeToken(Guid siteId, DateTime time, long number) { SiteId = siteId; Time = time; Number = number; }

        public override string ToString()
        {
            return "1;1;" + SiteId + ";" + Time.Ticks.ToString(CultureInfo.InvariantCulture) + ";" + Number.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class SPChange
    {
        // The change's row as the content database keeps it; [10] is the object's URL, kept for deleted objects.
        private object[] m_row = new object[15];

        public SPChangeToken ChangeToken { get; internal set; }
        public SPChangeType ChangeType { get; internal set; }
        public DateTime Time { get; internal set; }
        public Guid SiteId { get; internal set; }
        internal string Url { get { return m_row[10] as string; } set { m_row[10] = value; } }
        internal Guid ObjectWebId;
        internal Guid ObjectListId;
        internal int ObjectItemId;
        internal Guid ObjectUniqueId;

        internal static SPChange Create(string kind)
        {
            switch (kind)
            {
                case "Item": return new SPChangeItem();
                case "File": return new SPChangeFile();
                case "List": return new SPChangeList();
                case "Web": return new SPChangeWeb();
                default: return new SPChange();
            }
        }

        internal static SPChange Load(XElement element, Guid siteId)
        {
            SPChange change = Create((string)element.Attribute("Object"));
            change.SiteId = siteId;
            change.Time = ((DateTime)element.Attribute("Time")).ToUniversalTime();
            change.ChangeType = (SPChangeType)Enum.Parse(typeof(SPChangeType), (string)element.Attribute("Type"));
            change.ChangeToken = new SPChangeToken(siteId, change.Time, (long)element.Attribute("Number"));
            change.ObjectWebId = (Guid?)element.Attribute("WebId") ?? Guid.Empty;
            change.ObjectListId = (Guid?)element.Attribute("ListId") ?? Guid.Empty;
            change.ObjectItemId = (int?)element.Attribute("ItemId") ?? 0;
            change.ObjectUniqueId = (Guid?)element.Attribute("UniqueId") ?? Guid.Empty;
            change.Url = (string)element.Attribute("Url");
            return change;
        }

        internal XElement Save()
        {
            return new XElement("Change", new XAttribute("Number", ChangeToken.Number), new XAttribute("Object", GetType().Name.Replace("SPChange", "")),
                new XAttribute("Type", ChangeType), new XAttribute("Time", Time), new XAttribute("WebId", ObjectWebId), new XAttribute("ListId", ObjectListId),
                new XAttribute("ItemId", ObjectItemId), new XAttribute("UniqueId", ObjectUniqueId), new XAttribute("Url", Url ?? ""));
        }

        /// <summary>Records a change of the site collection's content.</summary>
        internal static void Record(SPSite site, SPChange change, SPChangeType type, SPWeb web, string url, DateTime time)
        {
            List<SPChange> log = site.ChangeLog;
            change.SiteId = site.ID;
            change.ChangeType = type;
            change.Time = time;
            change.ObjectWebId = web.ID;
            change.Url = url;
            change.ChangeToken = new SPChangeToken(site.ID, change.Time, log.Count == 0 ? 1 : log[log.Count - 1].ChangeToken.Number + 1);
            log.Add(change);
        }
    }

    public class SPChangeItem : SPChange
    {
        public int Id { get { return ObjectItemId; } }
        public Guid ListId { get { return ObjectListId; } }
        public Guid WebId { get { return ObjectWebId; } }
        public Guid UniqueId { get { return ObjectUniqueId; } }
    }

    public class SPChangeFile : SPChange
    {
        public Guid WebId { get { return ObjectWebId; } }
        public Guid UniqueId { get { return ObjectUniqueId; } }
    }

    public class SPChangeFolder : SPChange
    {
        public Guid WebId { get { return ObjectWebId; } }
        public Guid UniqueId { get { return ObjectUniqueId; } }
    }

    public class SPChangeList : SPChange
    {
        public Guid Id { get { return ObjectListId; } }
        public Guid WebId { get { return ObjectWebId; } }
    }

    public class SPChangeView : SPChange
    {
        public Guid Id { get { return ObjectUniqueId; } }
        public Guid ListId { get { return ObjectListId; } }
        public Guid WebId { get { return ObjectWebId; } }
    }

    public class SPChangeWeb : SPChange
    {
        public Guid Id { get { return ObjectWebId; } }
    }

    public class SPChangeField : SPChange
    {
        public Guid Id { get { return ObjectUniqueId; } }
        public Guid WebId { get { return ObjectWebId; } }
    }

    public class SPChangeContentType : SPChange
    {
        public SPContentTypeId Id { get { return new SPContentTypeId(Url); } }
        public Guid WebId { get { return ObjectWebId; } }
    }

    public class SPChangeGroup : SPChange
    {
        public int Id { get { return ObjectItemId; } }
    }

    public class SPChangeUser : SPChange
    {
        public int Id { get { return ObjectItemId; } }
    }

    public class SPChangeSite : SPChange { }
    public class SPChangeSecurityPolicy : SPChange { }
    public class SPChangeAlert : SPChange { }

    /// <summary>Which changes to read: object types, change types, from a token on, at most FetchLimit.</summary>
    public class SPChangeQuery
    {
        public SPChangeQuery(bool allChangeObjectTypes, bool allChangeTypes)
        {
            Alert = ContentType = Field = File = Folder = Group = Item = List = Navigation = SecurityPolicy = Site = User = View = Web = allChangeObjectTypes;
            Add = Delete = Move = GroupMembershipAdd = GroupMembershipDelete = RoleAssignmentAdd = RoleAssignmentDelete = RoleDefinitionAdd = RoleDefinitionDelete
                = RoleDefinitionUpdate = Rename = Restore = SystemUpdate = Update = allChangeTypes;
            FetchLimit = 1000;
        }

        public bool Alert, ContentType, Field, File, Folder, Group, Item, List, Navigation, SecurityPolicy, Site, User, View, Web;
        public bool Add, Delete, Move, GroupMembershipAdd, GroupMembershipDelete, RoleAssignmentAdd, RoleAssignmentDelete, RoleDefinitionAdd, RoleDefinitionDelete,
            RoleDefinitionUpdate, Rename, Restore, SystemUpdate, Update;
        public SPChangeToken ChangeTokenStart { get; set; }
        public int FetchLimit { get; set; }

        internal bool Selects(SPChange change)
        {
            if (ChangeTokenStart != null && (ChangeTokenStart.Number >= 0 ? change.ChangeToken.Number <= ChangeTokenStart.Number : change.Time < ChangeTokenStart.Time))
                return false;
            bool objectType = change is SPChangeItem ? Item : change is SPChangeFile ? File : change is SPChangeList ? List : change is SPChangeWeb ? Web
                : change is SPChangeFolder ? Folder : change is SPChangeView ? View : change is SPChangeField ? Field : change is SPChangeContentType ? ContentType
                : change is SPChangeGroup ? Group : change is SPChangeUser ? User : change is SPChangeSite ? Site : change is SPChangeAlert ? Alert : SecurityPolicy;
            switch (change.ChangeType)
            {
                case SPChangeType.Add: return objectType && Add;
                case SPChangeType.Update: return objectType && Update;
                case SPChangeType.Delete: return objectType && Delete;
                case SPChangeType.Rename: return objectType && Rename;
                case SPChangeType.MoveAway:
                case SPChangeType.MoveInto: return objectType && Move;
                case SPChangeType.Restore: return objectType && Restore;
                case SPChangeType.SystemUpdate: return objectType && SystemUpdate;
                case SPChangeType.Navigation: return objectType && Navigation;
                // Role, assignment and membership changes pass here on the object type alone, so
                // the RoleDefinition, RoleAssignment and GroupMembership flags have no effect in
                // this stub, unlike SharePoint, which filters those changes by them.
                default: return objectType;
            }
        }
    }

    public class SPChangeCollection : IEnumerable<SPChange>
    {
        public enum CollectionScope { ContentDB, Site, Web, List }

        private readonly List<SPChange> changes;

        internal SPChangeCollection(List<SPChange> changes) { this.changes = changes; }

        public int Count { get { return changes.Count; } }
        public SPChangeToken LastChangeToken { get { return changes.Count == 0 ? null : changes[changes.Count - 1].ChangeToken; } }

        public IEnumerator<SPChange> GetEnumerator() { return changes.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
