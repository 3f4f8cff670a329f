// Stand-in for SharePoint's fields: a list's or web's columns, and how a value shows as HTML.
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Publishing
{
    /// <summary>The ids of SharePoint's built-in fields.</summary>
    public static class FieldId
    {
        public static readonly Guid Title = new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247");
    }
}

namespace Microsoft.SharePoint
{
    public enum SPFieldType { Invalid, Text, Note, Number, Boolean, DateTime, URL, Choice, MultiChoice, Lookup, User, GridChoice, MultiColumn }

    public class SPField
    {
        public SPField() { }

        internal SPField(string title, SPFieldType type, bool required)
        {
            Id = title == "Title" ? Microsoft.SharePoint.Publishing.FieldId.Title : Guid.NewGuid();
            Title = title;
            InternalName = title.Replace(" ", "_x0020_");
            Type = type;
            TypeAsString = type.ToString();
            Required = required;
        }

        public Guid Id { get; internal set; }
        public string Title { get; set; }
        public string InternalName { get; internal set; }
        public SPFieldType Type { get; internal set; }

        /// <summary>The type's name; for a custom field type (Publishing's Image, Link, SummaryLinks...) its own.</summary>
        public string TypeAsString { get; internal set; }
        public bool Required { get; set; }

        public void Update() { }

        public virtual string GetFieldValueAsHtml(object value)
        {
            return value == null ? "" : HttpUtility.HtmlEncode(value.ToString());
        }

        internal static SPField Load(XElement element)
        {
            string typeName = (string)element.Attribute("Type") ?? "Text";
            SPFieldType type = Enum.IsDefined(typeof(SPFieldType), typeName) ? (SPFieldType)Enum.Parse(typeof(SPFieldType), typeName) : SPFieldType.Invalid;
            SPField field = type == SPFieldType.Lookup ? new SPFieldLookup() : new SPField();
            field.TypeAsString = typeName;
            field.Title = (string)element.Attribute("DisplayName") ?? (string)element.Attribute("Name");
            field.InternalName = (string)element.Attribute("Name");
            field.Type = type;
            field.Required = string.Equals((string)element.Attribute("Required"), "true", StringComparison.OrdinalIgnoreCase);
            field.Id = element.Attribute("ID") != null ? new Guid((string)element.Attribute("ID"))
                : field.InternalName == "Title" ? Microsoft.SharePoint.Publishing.FieldId.Title : Guid.NewGuid();
            return field;
        }

        internal virtual XElement Save()
        {
            return new XElement("Field", new XAttribute("ID", Id), new XAttribute("Name", InternalName), new XAttribute("DisplayName", Title),
                new XAttribute("Type", TypeAsString), new XAttribute("Required", Required));
        }
    }

    /// <summary>A lookup field: its values are "id;#text".</summary>
    public class SPFieldLookup : SPField
    {
    }

    public class SPFieldLookupValue
    {
        public SPFieldLookupValue(string fieldValue)
        {
            string[] parts = fieldValue.Split(new[] { ";#" }, 2, StringSplitOptions.None);
            LookupId = int.Parse(parts[0]);
            LookupValue = parts.Length > 1 ? parts[1] : "";
        }

        public int LookupId { get; private set; }
        public string LookupValue { get; private set; }
        public override string ToString() { return LookupId + ";#" + LookupValue; }
    }

    public class SPFieldCollection : List<SPField>
    {
        internal SPFieldCollection() { }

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
