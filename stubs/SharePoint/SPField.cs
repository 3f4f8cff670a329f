// Stand-in for SharePoint's fields: a list's or web's columns, and how a value shows as HTML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint.Publishing
{
    /// <summary>The ids of SharePoint's built-in fields.</summary>
    public static class FieldId
    {
        public static readonly Guid Title = new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247");
        public static readonly Guid StartDate = new Guid("51d39414-03dc-4bd0-b777-d3e20cb350f7");
        public static readonly Guid ExpiryDate = new Guid("a990e64f-faa3-49c1-aafa-885fda79de62");
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Only some of SharePoint's SPFieldType members are here, and their numbers differ from
    /// SharePoint's, where Text is 2 and Number is 9. Convert between names, not numbers.
    /// </summary>
    public enum SPFieldType { Invalid, Text, Note, Number, Boolean, DateTime, URL, Choice, MultiChoice, Lookup, User, GridChoice, MultiColumn }

    /// <summary>
    /// SharePoint's SPAddFieldOptions has more members, such as AddToDefaultContentType and
    /// AddFieldToDefaultView; this stub has only Default.
    /// </summary>
    public enum SPAddFieldOptions { Default }

    public class SPField
    {
        private readonly Dictionary<string, object> customProperties = new Dictionary<string, object>();

        /// <summary>
        /// SharePoint's SPField has no public parameterless constructor; this one lets the stub
        /// build a field and fill it in afterwards.
        /// </summary>
        public SPField() { }

        /// <summary>A field of the collection, filled in by the stand-in as it loads the field.</summary>
        public SPField(SPFieldCollection fields, string fieldName) { InternalName = fieldName; }

        /// <summary>A new field of the type, not yet in the collection (SPFieldCollection.CreateNewField).</summary>
        public SPField(SPFieldCollection fields, string typeName, string displayName)
        {
            TypeAsString = typeName;
            Title = displayName;
        }

        internal SPField(string title, SPFieldType type, bool required)
        {
            Id = title == "Title" ? Microsoft.SharePoint.Publishing.FieldId.Title : Guid.NewGuid();
            Title = title;
            // Only spaces are escaped here, both in this constructor and in SPFieldCollection.Add.
            // SharePoint escapes other special characters in the same _xHHHH_ form too, so such
            // titles get different internal names than they would in SharePoint.
            InternalName = title.Replace(" ", "_x0020_");
            Type = type;
            TypeAsString = type.ToString();
            Required = required;
        }

        public Guid Id { get; internal set; }
        public string Title { get; set; }
        public string InternalName { get; internal set; }
        public SPFieldType Type { get; internal set; }
        /// <summary>
        /// In SharePoint, StaticName is a separate, settable value that can differ from the
        /// internal name; here it always equals InternalName and cannot be set.
        /// </summary>
        public string StaticName { get { return InternalName; } }

        /// <summary>The type's name; for a custom field type (Publishing's Image, Link, SummaryLinks...) its own.</summary>
        public string TypeAsString { get; internal set; }
        public bool Required { get; set; }
        public SPList ParentList { get; internal set; }
        /// <summary>
        /// In SharePoint this comes from the field's schema and holds for every field inherited
        /// from the base type, such as ID or Created; this stub reports it only for Title.
        /// </summary>
        public bool FromBaseType { get { return InternalName == "Title"; } }

        /// <summary>The registration of the field's type (the hive's TEMPLATE/XML/fldtypes*.xml).</summary>
        public SPFieldTypeDefinition FieldTypeDefinition { get { return SPFieldTypeDefinition.Find(TypeAsString); } }

        public object GetCustomProperty(string propertyName)
        {
            object value;
            return customProperties.TryGetValue(propertyName, out value) ? value : null;
        }

        public void SetCustomProperty(string propertyName, object propertyValue) { customProperties[propertyName] = propertyValue; }

        /// <summary>
        /// SharePoint throws when Hidden is changed on a field whose schema does not allow it; this
        /// stub lets any field be hidden or shown.
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>Saves the field (outside the host's requests, into the content file at once); then SharePoint calls OnUpdated.</summary>
        public void Update() { Administration.SPFarm.SaveOutsideHost(); OnUpdated(); }

        public virtual void OnAdded(SPAddFieldOptions op) { }
        public virtual void OnUpdated() { }

        /// <summary>The control that shows the field on list forms: a text box, unless the type has its own.</summary>
        public virtual BaseFieldControl FieldRenderingControl { get { return new TextField { FieldName = InternalName }; } }

        public virtual object GetFieldValue(string value) { return SPFieldValues.Typed(TypeAsString, value); }

        public virtual string GetFieldValueAsHtml(object value)
        {
            return value == null ? "" : HttpUtility.HtmlEncode(value.ToString());
        }

        internal static SPField Load(XElement element, SPFieldCollection fields)
        {
            string typeName = (string)element.Attribute("Type") ?? "Text";
            SPFieldTypeDefinition definition = SPFieldTypeDefinition.Find(typeName);
            string baseType = definition == null ? (typeName == "LookupMulti" ? "Lookup" : typeName) : definition.ParentType;
            SPFieldType type = Enum.IsDefined(typeof(SPFieldType), baseType) ? (SPFieldType)Enum.Parse(typeof(SPFieldType), baseType) : SPFieldType.Invalid;
            // A registered type is created as its class.
            SPField field = definition != null ? definition.CreateField(fields, (string)element.Attribute("Name"))
                : type == SPFieldType.Lookup ? new SPFieldLookup((string)element.Attribute("List"), (Guid?)element.Attribute("WebId"), (string)element.Attribute("ShowField")) : new SPField();
            field.TypeAsString = typeName;
            field.Title = (string)element.Attribute("DisplayName") ?? (string)element.Attribute("Name");
            field.InternalName = (string)element.Attribute("Name");
            field.Type = type;
            field.Required = string.Equals((string)element.Attribute("Required"), "true", StringComparison.OrdinalIgnoreCase);
            field.Hidden = string.Equals((string)element.Attribute("Hidden"), "true", StringComparison.OrdinalIgnoreCase);
            field.Id = element.Attribute("ID") != null ? new Guid((string)element.Attribute("ID"))
                : field.InternalName == "Title" ? Microsoft.SharePoint.Publishing.FieldId.Title : Guid.NewGuid();
            // Custom properties, typed as the type's PropertySchema says.
            foreach (XElement property in element.Elements("Property"))
                field.customProperties[(string)property.Attribute("Name")] = SPFieldValues.Typed(definition == null ? null : definition.PropertyType((string)property.Attribute("Name")), property.Value);
            return field;
        }

        internal virtual XElement Save()
        {
            XElement element = new XElement("Field", new XAttribute("ID", Id), new XAttribute("Name", InternalName), new XAttribute("DisplayName", Title),
                new XAttribute("Type", TypeAsString), new XAttribute("Required", Required));
            if (Hidden) element.Add(new XAttribute("Hidden", true));
            foreach (KeyValuePair<string, object> property in customProperties)
                if (property.Value != null)
                    element.Add(new XElement("Property", new XAttribute("Name", property.Key), property.Value.ToString()));
            return element;
        }
    }

    public class SPFieldText : SPField
    {
        public SPFieldText(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
        public SPFieldText(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
    }

    /// <summary>
    /// Unlike SharePoint's SPFieldBoolean, which renders with a BooleanField control, this class
    /// adds nothing to SPField and keeps the text box control.
    /// </summary>
    public class SPFieldBoolean : SPField
    {
        public SPFieldBoolean(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
        public SPFieldBoolean(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
    }

    /// <summary>A lookup field (schema attributes List, WebId, ShowField): its values are "id;#text".</summary>
    public class SPFieldLookup : SPField
    {
        private readonly Guid? lookupWebId;

        public SPFieldLookup() { }

        internal SPFieldLookup(string lookupList, Guid? lookupWebId, string lookupField)
        {
            LookupList = lookupList;
            this.lookupWebId = lookupWebId;
            LookupField = lookupField ?? "Title";
        }

        /// <summary>The id (in braces) or title of the list it looks up.</summary>
        public string LookupList { get; private set; }
        public Guid LookupWebId { get { return lookupWebId ?? ParentList.ParentWeb.ID; } }
        public string LookupField { get; private set; }

        /// <summary>The looked-up values, one after another.</summary>
        public override string GetFieldValueAsHtml(object value)
        {
            return ValuesAsHtml(value);
        }

        /// <summary>The looked-up texts of a value ("id;#text..." or a collection), one after another.</summary>
        internal static string ValuesAsHtml(object value)
        {
            SPFieldLookupValueCollection values = value as SPFieldLookupValueCollection ?? new SPFieldLookupValueCollection(Convert.ToString(value));
            return HttpUtility.HtmlEncode(string.Join("; ", values.ConvertAll(delegate(SPFieldLookupValue v) { return v.LookupValue; }).ToArray()));
        }

        internal override XElement Save()
        {
            XElement element = base.Save();
            element.Add(new XAttribute("List", LookupList ?? ""), new XAttribute("ShowField", LookupField ?? "Title"));
            if (lookupWebId != null) element.Add(new XAttribute("WebId", lookupWebId));
            return element;
        }
    }

    /// <summary>A field type registered in the hive's TEMPLATE/XML/fldtypes*.xml (found through the environment variable SHAREPOINT_HIVE).</summary>
    public class SPFieldTypeDefinition
    {
        private static Dictionary<string, SPFieldTypeDefinition> registered;
        private static string registeredHive;
        private XElement element;

        public string TypeName { get { return Value("TypeName"); } }
        public string ParentType { get { return Value("ParentType"); } }
        public string FieldTypeClass { get { return Value("FieldTypeClass"); } }
        public string FieldEditorUserControl { get { return Value("FieldEditorUserControl"); } }

        private string Value(string name)
        {
            foreach (XElement field in element.Elements("Field"))
                if ((string)field.Attribute("Name") == name) return field.Value;
            return null;
        }

        /// <summary>A field of this type, as its FieldTypeClass, made with the constructor that takes the arguments.</summary>
        internal SPField CreateField(params object[] arguments)
        {
            return (SPField)Activator.CreateInstance(System.Type.GetType(FieldTypeClass, true), arguments);
        }

        internal string PropertyType(string propertyName)
        {
            foreach (XElement field in element.Descendants("PropertySchema").Descendants("Field"))
                if ((string)field.Attribute("Name") == propertyName) return (string)field.Attribute("Type");
            return null;
        }

        internal static SPFieldTypeDefinition Find(string typeName)
        {
            string hive = Environment.GetEnvironmentVariable("SHAREPOINT_HIVE");
            if (registered == null || hive != registeredHive)
            {
                registered = new Dictionary<string, SPFieldTypeDefinition>();
                registeredHive = hive;
                if (hive != null && Directory.Exists(Path.Combine(hive, "TEMPLATE/XML")))
                    foreach (string file in Directory.GetFiles(Path.Combine(hive, "TEMPLATE/XML"), "fldtypes*.xml"))
                        foreach (XElement type in XElement.Load(file).Elements("FieldType"))
                        {
                            SPFieldTypeDefinition definition = new SPFieldTypeDefinition { element = type };
                            registered[definition.TypeName] = definition;
                        }
            }
            SPFieldTypeDefinition found;
            return typeName != null && registered.TryGetValue(typeName, out found) ? found : null;
        }
    }

    public class SPFieldLookupValue
    {
        public SPFieldLookupValue(string fieldValue)
        {
            if (fieldValue == null) return; // an empty lookup: LookupId 0, as SharePoint gives
            string[] parts = fieldValue.Split(new[] { ";#" }, 2, StringSplitOptions.None);
            LookupId = int.Parse(parts[0]);
            LookupValue = parts.Length > 1 ? parts[1] : "";
        }

        public int LookupId { get; private set; }
        public string LookupValue { get; private set; }
        public override string ToString() { return LookupId + ";#" + LookupValue; }
    }

    /// <summary>The values of a lookup with multiple values: "id;#text;#id;#text".</summary>
    public class SPFieldLookupValueCollection : List<SPFieldLookupValue>
    {
        public SPFieldLookupValueCollection() { }

        public SPFieldLookupValueCollection(string fieldValue)
        {
            string[] parts = (fieldValue ?? "").Split(new[] { ";#" }, StringSplitOptions.None);
            for (int i = 0; i + 1 < parts.Length; i += 2)
                Add(new SPFieldLookupValue(parts[i] + ";#" + parts[i + 1]));
        }

        public override string ToString() { return string.Join(";#", ConvertAll(delegate(SPFieldLookupValue v) { return v.ToString(); }).ToArray()); }
    }

    /// <summary>
    /// SharePoint's SPFieldCollection is not a List&lt;SPField&gt;. Here, inherited members such as
    /// Remove, Insert or Clear change the collection without checks. A base Add reached through a
    /// List&lt;SPField&gt; reference skips naming, ParentList and OnAdded.
    /// </summary>
    public class SPFieldCollection : List<SPField>
    {
        internal readonly SPList List;

        internal SPFieldCollection(SPList list) { List = list; }

        /// <summary>A new field of a registered type (created as its class) or a built-in one, to be added with Add.</summary>
        public SPField CreateNewField(string typeName, string displayName)
        {
            SPFieldTypeDefinition definition = SPFieldTypeDefinition.Find(typeName);
            // A type name that is neither registered nor in the enum here, such as Integer or
            // Currency, makes Enum.Parse throw ArgumentException. SharePoint creates such built-in
            // fields instead.
            SPField field = definition != null ? definition.CreateField(this, typeName, displayName)
                : new SPField(displayName, (SPFieldType)Enum.Parse(typeof(SPFieldType), typeName), false);
            field.TypeAsString = typeName;
            return field;
        }

        /// <summary>Adds the field, named after its title, and calls its OnAdded; returns its internal name.</summary>
        public new string Add(SPField field)
        {
            if (field.InternalName == null) field.InternalName = field.Title.Replace(" ", "_x0020_");
            if (field.Id == Guid.Empty) field.Id = Guid.NewGuid();
            field.ParentList = List;
            base.Add(field);
            field.OnAdded(SPAddFieldOptions.Default);
            return field.InternalName;
        }

        internal void Load(XElement element)
        {
            SPField field = SPField.Load(element, this);
            field.ParentList = List;
            base.Add(field);
        }

        public SPField this[string displayName]
        {
            get
            {
                SPField field = Find(delegate(SPField f) { return f.Title == displayName || f.InternalName == displayName; });
                if (field == null)
                    throw new ArgumentException("Value does not fall within the expected range.");
                return field;
            }
        }

        public SPField this[Guid id]
        {
            get
            {
                SPField field = Find(delegate(SPField f) { return f.Id == id; });
                if (field == null)
                    throw new ArgumentException("Value does not fall within the expected range.");
                return field;
            }
        }

        public string Add(string displayName, SPFieldType type, bool required)
        {
            SPField field = new SPField(displayName, type, required);
            Add(field);
            return field.InternalName;
        }

        public SPField GetFieldByInternalName(string internalName)
        {
            SPField field = Find(delegate(SPField f) { return f.InternalName == internalName; });
            if (field == null)
                throw new ArgumentException("Value does not fall within the expected range.");
            return field;
        }

        public bool ContainsField(string fieldName)
        {
            return Exists(delegate(SPField f) { return f.Title == fieldName || f.InternalName == fieldName; });
        }
    }
}
