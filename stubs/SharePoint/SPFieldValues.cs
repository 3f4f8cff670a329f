// Stand-in for SharePoint's typed field values: what SPListItem[fieldId] gives for the field types that have them,
// read from the value as SharePoint stores it (e.g. "url, description", ";#a;#b;#", "id;#text").
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Microsoft.SharePoint
{
    public class SPFieldUrlValue
    {
        private readonly string raw;

        public SPFieldUrlValue(string fieldValue)
        {
            raw = fieldValue ?? "";
            string[] parts = raw.Split(new[] { ", " }, 2, StringSplitOptions.None);
            Url = parts[0];
            Description = parts.Length > 1 ? parts[1] : "";
        }

        public string Url { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// This gives back the value as it was constructed, so setting Url or Description does not
        /// change it. In SharePoint the value is built from those two properties.
        /// </summary>
        public override string ToString() { return raw; }
    }

    /// <summary>Values stored as ";#a;#b;#".</summary>
    public class SPFieldMultiColumnValue
    {
        protected readonly List<string> Values = new List<string>();
        private readonly string raw;

        public SPFieldMultiColumnValue(string fieldValue)
        {
            raw = fieldValue ?? "";
            foreach (string value in raw.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries))
                Values.Add(value);
        }

        public int Count { get { return Values.Count; } }
        public string this[int index] { get { return Values[index]; } }
        public override string ToString() { return raw; }
    }

    public class SPFieldMultiChoiceValue : SPFieldMultiColumnValue
    {
        public SPFieldMultiChoiceValue(string fieldValue) : base(fieldValue) { }
    }

    /// <summary>A rating scale's answers: pairs of question and rating.</summary>
    public class SPFieldRatingScaleValue : SPFieldMultiColumnValue
    {
        public SPFieldRatingScaleValue(string fieldValue) : base(fieldValue) { }
        public new int Count { get { return Values.Count / 2; } }
    }

    public class SPFieldUserValue : SPFieldLookupValue
    {
        /// <summary>
        /// The web is ignored. SharePoint keeps it to resolve the value's User, a property this
        /// stub lacks.
        /// </summary>
        public SPFieldUserValue(SPWeb web, string fieldValue) : base(fieldValue) { }
    }

    internal static class SPFieldValues
    {
        /// <summary>The typed value of a stored value for a field of the type.</summary>
        public static object Typed(string typeAsString, object value)
        {
            string raw = value as string;
            if (raw == null) return value;
            switch (typeAsString)
            {
                case "URL": return new SPFieldUrlValue(raw);
                case "LookupMulti": return new SPFieldLookupValueCollection(raw);
                case "MultiChoice": return new SPFieldMultiChoiceValue(raw);
                case "MultiColumn": return new SPFieldMultiColumnValue(raw);
                case "GridChoice": return new SPFieldRatingScaleValue(raw);
                case "User": return new SPFieldUserValue(null, raw);
                case "Image": return new Microsoft.SharePoint.Publishing.Fields.ImageFieldValue(raw);
                case "Link": return new Microsoft.SharePoint.Publishing.Fields.LinkFieldValue(raw);
                case "SummaryLinks": return new Microsoft.SharePoint.Publishing.Fields.SummaryLinkFieldValue(raw);
                case "ContentTypeId": return new Microsoft.SharePoint.Publishing.Fields.ContentTypeIdFieldValue(raw);
                default: return value;
            }
        }
    }
}

namespace Microsoft.SharePoint.Publishing.Fields
{
    /// <summary>An image field's value: its img markup.</summary>
    public class ImageFieldValue
    {
        private readonly string html;

        public ImageFieldValue(string fieldValue)
        {
            html = fieldValue ?? "";
            ImageUrl = Regex.Match(html, "src=[\"']([^\"']*)[\"']").Groups[1].Value;
        }

        public string ImageUrl { get; set; }
        public override string ToString() { return html; }
    }

    /// <summary>A link field's value: its a markup.</summary>
    public class LinkFieldValue
    {
        private readonly string html;

        public LinkFieldValue(string fieldValue)
        {
            html = fieldValue ?? "";
            NavigateUrl = Regex.Match(html, "href=[\"']([^\"']*)[\"']").Groups[1].Value;
            Text = Regex.Replace(html, "<[^>]*>", "");
        }

        public string Text { get; set; }
        public string NavigateUrl { get; set; }
        public override string ToString() { return html; }
    }

    /// <summary>A summary links field's value: its links.</summary>
    public class SummaryLinkFieldValue
    {
        private readonly string html;

        public SummaryLinkFieldValue(string fieldValue)
        {
            html = fieldValue ?? "";
            SummaryLinks = new List<string>();
            foreach (Match link in Regex.Matches(html, "<a [^>]*href=[\"']([^\"']*)[\"']"))
                SummaryLinks.Add(link.Groups[1].Value);
        }

        public List<string> SummaryLinks { get; private set; }
        public override string ToString() { return html; }
    }

    public class ContentTypeIdFieldValue
    {
        private readonly string id;

        public ContentTypeIdFieldValue(string fieldValue) { id = (fieldValue ?? "").Trim(); }

        public bool IsEmpty { get { return id.Length == 0; } }
        public override string ToString() { return id; }
    }
}
