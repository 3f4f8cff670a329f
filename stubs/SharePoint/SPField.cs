// Stand-in for SharePoint's fields: a list's or web's columns, and how a value shows as HTML.
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPFieldType { Text, Note, Number, Boolean, DateTime, URL, Choice, Lookup }

    public class SPField
    {
        public SPField() { }

        internal SPField(string title, SPFieldType type, bool required)
        {
            Title = title;
            InternalName = title.Replace(" ", "_x0020_");
            Type = type;
            Required = required;
        }

        public string Title { get; set; }
        public string InternalName { get; private set; }
        public SPFieldType Type { get; private set; }
        public bool Required { get; set; }

        public virtual string GetFieldValueAsHtml(object value)
        {
            return value == null ? "" : HttpUtility.HtmlEncode(value.ToString());
        }

        internal static SPField Load(XElement element)
        {
            SPField field = new SPField((string)element.Attribute("DisplayName") ?? (string)element.Attribute("Name"),
                (SPFieldType)Enum.Parse(typeof(SPFieldType), (string)element.Attribute("Type") ?? "Text"), string.Equals((string)element.Attribute("Required"), "true", StringComparison.OrdinalIgnoreCase));
            field.InternalName = (string)element.Attribute("Name");
            return field;
        }

        internal XElement Save()
        {
            return new XElement("Field", new XAttribute("Name", InternalName), new XAttribute("DisplayName", Title), new XAttribute("Type", Type), new XAttribute("Required", Required));
        }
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
