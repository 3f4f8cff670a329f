// Stand-in for SharePoint's lists: a web's lists with their fields, content types and items; a document library's
// items hold its files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101 }

    /// <summary>A custom list template: a .stp file in the root web's list template gallery (_catalogs/lt), whose item
    /// holds its name, description and base type. The stand-in does not unpack the file.</summary>
    public class SPListTemplate
    {
        public string InternalName { get; internal set; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public SPListTemplateType BaseType { get; internal set; }
    }

    public class SPListTemplateCollection : List<SPListTemplate>
    {
    }

    public class SPList
    {
        private SPContentTypeCollection contentTypes;
        private SPFieldCollection fields;
        internal readonly List<SPListItem> StoredItems = new List<SPListItem>();
        internal int NextId = 1;

        private SPList() { }

        internal SPList(SPWeb web, string title, string description, SPListTemplateType template)
        {
            ID = Guid.NewGuid();
            Title = title;
            Description = description;
            BaseTemplate = template;
            ParentWeb = web;
            RootFolder = new SPFolder(web, (template == SPListTemplateType.DocumentLibrary ? "" : "Lists/") + title);
            contentTypes = new SPContentTypeCollection(web, this);
            fields = new SPFieldCollection(this);
            fields.Add("Title", SPFieldType.Text, template == SPListTemplateType.GenericList);
            contentTypes.Add(new SPContentType(new SPContentTypeId(template == SPListTemplateType.DocumentLibrary ? "0x0101" : "0x01"),
                template == SPListTemplateType.DocumentLibrary ? "Document" : "Item", web));
            Created = DateTime.UtcNow;
            Author = SPUser.Current;
        }

        public Guid ID { get; private set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public SPListTemplateType BaseTemplate { get; private set; }
        public SPWeb ParentWeb { get; private set; }
        public SPFolder RootFolder { get; private set; }
        public SPContentTypeCollection ContentTypes { get { return contentTypes; } }
        public SPFieldCollection Fields { get { return fields; } }
        public bool EnableModeration { get; set; }
        public bool EnableVersioning { get; set; }
        public bool EnableMinorVersions { get; set; }
        private readonly SPEventReceiverDefinitionCollection eventReceivers = new SPEventReceiverDefinitionCollection();

        /// <summary>The event receivers registered on the list (kept; the stand-in raises no list events).</summary>
        public SPEventReceiverDefinitionCollection EventReceivers { get { return eventReceivers; } }
        public bool NoCrawl { get; set; }

        /// <summary>What anonymous users may do in the list.</summary>
        public SPBasePermissions AnonymousPermMask64 { get; set; }
        public DateTime Created { get; private set; }
        public SPUser Author { get; private set; }

        internal readonly List<SPView> AddedViews = new List<SPView>();

        /// <summary>The default view, then the views added to the list.</summary>
        public SPViewCollection Views
        {
            get
            {
                SPViewCollection views = new SPViewCollection(this);
                views.Add(new SPView(StableId.Of(ID + "/AllItems"), "All Items", DefaultViewUrl));
                views.AddRange(AddedViews);
                return views;
            }
        }

        /// <summary>A signed-in user (LOGON_USER) or code outside a request may do anything; an anonymous visitor what AnonymousPermMask64 allows.</summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            return !SPUser.Anonymous || (AnonymousPermMask64 & permissionMask) == permissionMask;
        }

        /// <summary>The list's forms: NewForm.aspx, EditForm.aspx and DispForm.aspx in its folder (a library's in Forms).</summary>
        public SPFormCollection Forms { get { return new SPFormCollection(RootFolder.ServerRelativeUrl + (BaseTemplate == SPListTemplateType.DocumentLibrary ? "/Forms/" : "/")); } }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = StoredItems.Find(delegate(SPListItem i) { return i.ID == id; });
            if (item == null)
                throw new ArgumentException("Item does not exist.");
            return item;
        }

        public SPListItem GetItemByUniqueId(Guid uniqueId)
        {
            SPListItem item = StoredItems.Find(delegate(SPListItem i) { return i.UniqueId == uniqueId; });
            if (item == null)
                throw new ArgumentException("Item does not exist.");
            return item;
        }
        public int ItemCount { get { return StoredItems.Count; } }
        public SPListItemCollection Items { get { return new SPListItemCollection(this, StoredItems); } }

        public string DefaultViewUrl
        {
            get { return RootFolder.ServerRelativeUrl + (BaseTemplate == SPListTemplateType.DocumentLibrary ? "/Forms" : "") + "/AllItems.aspx"; }
        }

        /// <summary>The items the query's Where (Eq, Neq, And, Or on field values) selects, at most RowLimit of them.</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            List<SPListItem> items = new List<SPListItem>();
            // Only the query's Where is read. OrderBy is ignored and items come back in stored
            // order, while SharePoint sorts by it.
            XElement where = string.IsNullOrEmpty(query.Query) ? null : XElement.Parse("<Query>" + query.Query + "</Query>").Element("Where");
            foreach (SPListItem item in StoredItems)
                if ((where == null || Matches(where.Elements().GetEnumerator(), item)) && (query.RowLimit == 0 || items.Count < query.RowLimit))
                    items.Add(item);
            return new SPListItemCollection(this, items);
        }

        private static bool Matches(IEnumerator<XElement> conditions, SPListItem item)
        {
            conditions.MoveNext();
            return Matches(conditions.Current, item);
        }

        private static bool Matches(XElement condition, SPListItem item)
        {
            List<XElement> parts = new List<XElement>(condition.Elements());
            switch (condition.Name.LocalName)
            {
                case "And": return Matches(parts[0], item) && Matches(parts[1], item);
                case "Or": return Matches(parts[0], item) || Matches(parts[1], item);
            }
            // A field name the item does not know throws through the item's indexer. Values are
            // compared as invariant text, not by the Value's Type as SharePoint does, so a number
            // 10 becomes "10" and does not equal a Value of "10.0".
            object value = item[(string)condition.Element("FieldRef").Attribute("Name")];
            string text = value is bool ? ((bool)value ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture);
            // LookupId="TRUE" compares a lookup's id ("id;#text").
            if ((bool?)condition.Element("FieldRef").Attribute("LookupId") == true && text != null) text = text.Split(';')[0];
            bool equal = string.Equals(text ?? "", (string)condition.Element("Value") ?? "", StringComparison.OrdinalIgnoreCase);
            // Any operator other than Eq is treated as Neq, so Gt, Lt, Contains or IsNull all give
            // the negation of equality, while SharePoint evaluates each operator as such.
            return condition.Name.LocalName == "Eq" ? equal : !equal;
        }

        /// <summary>Saves the list's settings: outside the host's requests, into the content file at once.</summary>
        public void Update() { Administration.SPFarm.SaveOutsideHost(); }

        public void Delete()
        {
            ParentWeb.Lists.Remove(this);
            SPChange.Record(ParentWeb.Site, new SPChangeList { ObjectListId = ID }, SPChangeType.Delete, ParentWeb, DefaultViewUrl, DateTime.UtcNow);
        }

        internal static SPList Load(XElement element, SPWeb web)
        {
            SPList list = new SPList();
            list.ID = new Guid((string)element.Attribute("Id"));
            list.Title = (string)element.Attribute("Title");
            list.Description = (string)element.Attribute("Description");
            list.BaseTemplate = (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), (string)element.Attribute("Template") ?? "GenericList");
            list.EnableModeration = (bool?)element.Attribute("EnableModeration") ?? false;
            list.EnableVersioning = (bool?)element.Attribute("EnableVersioning") ?? false;
            list.EnableMinorVersions = (bool?)element.Attribute("EnableMinorVersions") ?? false;
            foreach (XElement receiver in element.Elements("EventReceiver"))
                list.eventReceivers.Add(new SPEventReceiverDefinition { Name = (string)receiver.Attribute("Name"), Assembly = (string)receiver.Attribute("Assembly"), Class = (string)receiver.Attribute("Class"),
                    Type = (SPEventReceiverType)Enum.Parse(typeof(SPEventReceiverType), (string)receiver.Attribute("Type")) });
            list.NoCrawl = (bool?)element.Attribute("NoCrawl") ?? false;
            list.AnonymousPermMask64 = (SPBasePermissions)Enum.Parse(typeof(SPBasePermissions), (string)element.Attribute("AnonymousPermMask64") ?? "EmptyMask");
            list.Created = (DateTime?)element.Attribute("Created") ?? DateTime.MinValue;
            list.Author = new SPUser((string)element.Attribute("Author") ?? "System Account");
            list.ParentWeb = web;
            list.RootFolder = new SPFolder(web, (string)element.Attribute("Url"));
            list.contentTypes = new SPContentTypeCollection(web, list);
            list.fields = new SPFieldCollection(list);
            foreach (XElement field in element.Elements("Field"))
                list.fields.Load(field);
            foreach (XElement type in element.Elements("ContentType"))
                list.contentTypes.Load(type);
            foreach (XElement item in element.Elements("Item"))
                list.StoredItems.Add(SPListItem.Load(item, list));
            foreach (XElement view in element.Elements("View"))
                list.AddedViews.Add(new SPView(new Guid((string)view.Attribute("Id")), (string)view.Attribute("Title"), (string)view.Attribute("Url"), (string)view.Attribute("Query")));
            foreach (SPListItem item in list.StoredItems)
                list.NextId = Math.Max(list.NextId, item.ID + 1);
            return list;
        }

        internal XElement Save()
        {
            XElement element = new XElement("List", new XAttribute("Id", ID), new XAttribute("Title", Title), new XAttribute("Description", Description ?? ""),
                new XAttribute("Url", RootFolder.Url), new XAttribute("Template", BaseTemplate), new XAttribute("EnableModeration", EnableModeration),
                new XAttribute("EnableVersioning", EnableVersioning), new XAttribute("EnableMinorVersions", EnableMinorVersions), new XAttribute("Created", Created), new XAttribute("Author", Author.Name),
                new XAttribute("NoCrawl", NoCrawl), new XAttribute("AnonymousPermMask64", AnonymousPermMask64));
            foreach (SPField field in fields)
                element.Add(field.Save());
            foreach (SPEventReceiverDefinition receiver in eventReceivers)
                element.Add(new XElement("EventReceiver", new XAttribute("Name", receiver.Name ?? ""), new XAttribute("Type", receiver.Type),
                    new XAttribute("Assembly", receiver.Assembly ?? ""), new XAttribute("Class", receiver.Class ?? "")));
            foreach (SPContentType type in contentTypes)
                element.Add(type.Save());
            foreach (SPListItem item in StoredItems)
                element.Add(item.Save());
            foreach (SPView view in AddedViews)
                element.Add(new XElement("View", new XAttribute("Id", view.ID), new XAttribute("Title", view.Title), new XAttribute("Url", view.ServerRelativeUrl), new XAttribute("Query", view.Query ?? "")));
            return element;
        }
    }

    public enum SPEventReceiverType { ItemAdding = 1, ItemUpdating = 2, ItemAdded = 10001, ItemUpdated = 10002 }

    public class SPEventReceiverDefinition
    {
        public string Name { get; set; }
        public SPEventReceiverType Type { get; set; }
        public string Assembly { get; set; }
        public string Class { get; set; }

        public void Update() { Administration.SPFarm.SaveOutsideHost(); }
    }

    public class SPEventReceiverDefinitionCollection : List<SPEventReceiverDefinition>
    {
        /// <summary>A new definition in the collection, to be filled in and updated.</summary>
        public new SPEventReceiverDefinition Add()
        {
            SPEventReceiverDefinition definition = new SPEventReceiverDefinition();
            base.Add(definition);
            return definition;
        }
    }

    public enum PAGETYPE { PAGE_DISPLAYFORM = 4, PAGE_EDITFORM = 6, PAGE_NEWFORM = 8 }

    public class SPForm
    {
        public string ServerRelativeUrl { get; internal set; }
    }

    public class SPFormCollection
    {
        private readonly string folder;

        internal SPFormCollection(string folder) { this.folder = folder; }

        public SPForm this[PAGETYPE type]
        {
            get { return new SPForm { ServerRelativeUrl = folder + (type == PAGETYPE.PAGE_DISPLAYFORM ? "DispForm.aspx" : type == PAGETYPE.PAGE_EDITFORM ? "EditForm.aspx" : "NewForm.aspx") }; }
        }
    }

    public class SPListCollection : List<SPList>
    {
        private readonly SPWeb web;

        internal SPListCollection(SPWeb web) { this.web = web; }

        public SPList this[string title]
        {
            get
            {
                SPList list = Find(delegate(SPList l) { return string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase); });
                if (list == null)
                    throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + web.Url + "'.");
                return list;
            }
        }

        public SPList this[Guid id]
        {
            get
            {
                SPList list = Find(delegate(SPList l) { return l.ID == id; });
                if (list == null)
                    throw new SPException("List does not exist.");
                return list;
            }
        }

        /// <summary>A list from a custom list template: its base type.</summary>
        public Guid Add(string title, string description, SPListTemplate template)
        {
            return Add(title, description, template.BaseType);
        }

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            SPList list = new SPList(web, title, description, templateType);
            Add(list);
            SPChange.Record(web.Site, new SPChangeList { ObjectListId = list.ID }, SPChangeType.Add, web, list.DefaultViewUrl, list.Created);
            return list.ID;
        }
    }

    /// <summary>An item: its field values, and in a document library its file.</summary>
    public class SPListItem
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal string FileUrl;

        // Fields every list has.
        private static readonly string[] BuiltInFields = { "Title", "Created", "Modified", "_ModerationStatus" };

        internal SPListItem(SPList list) { ParentList = list; }

        public int ID { get; private set; }
        public SPList ParentList { get; private set; }
        public string Title { get { return (string)this["Title"]; } }
        public SPFieldCollection Fields { get { return ParentList.Fields; } }
        /// <summary>The item's id; a document's is its file's.</summary>
        public Guid UniqueId { get { return FileUrl != null ? StableId.Of(ParentList.ParentWeb.ID + "/" + FileUrl) : StableId.Of(ParentList.ID + "/" + ID); } }
        private readonly List<SPListItemVersion> versions = new List<SPListItemVersion>();

        /// <summary>The item's versions, newest first; a list with versioning gets one at each update.</summary>
        public List<SPListItemVersion> Versions { get { return versions; } }

        /// <summary>The URL relative to the web: the file's, or the list folder's with ID_.000.</summary>
        public string Url { get { return FileUrl ?? ParentList.RootFolder.Url + "/" + ID + "_.000"; } }

        public object this[Guid fieldId]
        {
            get
            {
                // For an unknown field id, Find returns null and the next line throws a
                // NullReferenceException. SharePoint throws an ArgumentException instead.
                SPField field = ParentList.Fields.Find(delegate(SPField f) { return f.Id == fieldId; });
                object value = this[field.InternalName];
                return value is string ? field.GetFieldValue((string)value) : value;
            }
            set { this[ParentList.Fields.Find(delegate(SPField f) { return f.Id == fieldId; }).InternalName] = value; }
        }

        public object this[string fieldName]
        {
            get
            {
                object value;
                if (values.TryGetValue(fieldName, out value)) return value;
                if (fieldName == "ID") return ID;
                if (fieldName == "FileRef") return File == null ? null : File.ServerRelativeUrl;
                SPField field = ParentList.Fields.Find(delegate(SPField f) { return f.Title == fieldName || f.InternalName == fieldName; });
                if (field == null && Array.IndexOf(BuiltInFields, fieldName) < 0)
                    throw new ArgumentException("Value does not fall within the expected range.");
                return field != null && (values.TryGetValue(field.InternalName, out value) || values.TryGetValue(field.Title, out value)) ? value : null;
            }
            // The setter stores any name without checking that the list has such a field, and
            // later reads then return the value. SharePoint throws an ArgumentException for a
            // field the list lacks.
            set { values[fieldName] = value; }
        }

        /// <summary>The file of a document library item; null in other lists.</summary>
        public SPFile File
        {
            get { return FileUrl == null ? null : ParentList.ParentWeb.FindFile(FileUrl); }
        }

        public void Update()
        {
            Update(DateTime.UtcNow);
        }

        /// <summary>Saves the item without a new version or a new Modified time.</summary>
        public void SystemUpdate()
        {
            object modified = values.ContainsKey("Modified") ? values["Modified"] : null;
            bool versioning = ParentList.EnableVersioning;
            ParentList.EnableVersioning = false;
            Update(DateTime.UtcNow);
            ParentList.EnableVersioning = versioning;
            if (modified != null) values["Modified"] = modified;
        }

        internal void Update(DateTime time)
        {
            SPChangeType type = SPChangeType.Update;
            if (ID == 0)
            {
                ID = ParentList.NextId++;
                ParentList.StoredItems.Add(this);
                type = SPChangeType.Add;
            }
            // Modified is set but _ModerationStatus is not, even with EnableModeration on.
            // SharePoint puts an edited item back to Pending.
            values["Modified"] = time.ToLocalTime();
            if (ParentList.EnableVersioning)
                versions.Insert(0, new SPListItemVersion(time, SPUser.Current.Name, (versions.Count + 1) + ".0"));
            Record(type, time);
        }

        private void Record(SPChangeType type, DateTime time)
        {
            SPWeb web = ParentList.ParentWeb;
            SPChange.Record(web.Site, new SPChangeItem { ObjectListId = ParentList.ID, ObjectItemId = ID, ObjectUniqueId = UniqueId }, type, web,
                web.ServerRelativeUrl.TrimEnd('/') + "/" + Url, time);
        }

        /// <summary>
        /// Permissions come from the list alone, while in SharePoint an item can have its own.
        /// </summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissionMask) { return ParentList.DoesUserHavePermissions(permissionMask); }

        public void Delete()
        {
            ParentList.StoredItems.Remove(this);
            Record(SPChangeType.Delete, DateTime.UtcNow);
        }

        internal static SPListItem Load(XElement element, SPList list)
        {
            SPListItem item = new SPListItem(list);
            item.ID = (int)element.Attribute("ID");
            item.FileUrl = (string)element.Attribute("File");
            foreach (XElement version in element.Elements("Version"))
                item.versions.Add(new SPListItemVersion((DateTime)version.Attribute("Created"), (string)version.Attribute("CreatedBy") ?? "System Account", (string)version.Attribute("Label")));
            foreach (XElement value in element.Elements("Value"))
                item.values[(string)value.Attribute("Name")] = Convert.ChangeType((string)value, Type.GetType((string)value.Attribute("Type") ?? "System.String"), CultureInfo.InvariantCulture);
            return item;
        }

        internal XElement Save()
        {
            XElement element = new XElement("Item", new XAttribute("ID", ID));
            if (FileUrl != null)
                element.Add(new XAttribute("File", FileUrl));
            foreach (SPListItemVersion version in versions)
                element.Add(new XElement("Version", new XAttribute("Created", version.Created), new XAttribute("CreatedBy", version.CreatedBy.LookupValue), new XAttribute("Label", version.VersionLabel)));
            foreach (KeyValuePair<string, object> value in values)
                if (value.Value != null)
                    element.Add(new XElement("Value", new XAttribute("Name", value.Key), new XAttribute("Type", value.Value.GetType().FullName),
                        Convert.ToString(value.Value, CultureInfo.InvariantCulture)));
            return element;
        }
    }

    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly SPList list;
        private readonly List<SPListItem> items;

        internal SPListItemCollection(SPList list, List<SPListItem> items)
        {
            this.list = list;
            this.items = new List<SPListItem>(items);
        }

        public int Count { get { return items.Count; } }
        public SPListItem this[int index] { get { return items[index]; } }

        /// <summary>A new item, in the list once it is updated.</summary>
        public SPListItem Add() { return new SPListItem(list); }

        public void DeleteItemById(int id)
        {
            SPListItem item = list.StoredItems.Find(delegate(SPListItem i) { return i.ID == id; });
            if (item == null)
                throw new ArgumentException("Item does not exist.");
            item.Delete();
        }

        public IEnumerator<SPListItem> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPQuery
    {
        public string Query { get; set; }
        public uint RowLimit { get; set; }
    }
}
