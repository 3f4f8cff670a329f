// Stand-in for MOSS Publishing's Content Query Web Part: the items of a list (ListGuid or ListName, in the web WebUrl or the
// current one) as rows of its Data table, rendered by the XSL of MainXslLink, which may import the header and item XSL.
using System;
using System.Data;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint.Publishing.WebControls
{
    public class ContentByQueryWebPart : DataFormWebPart
    {
        private string headerXslLink, itemXslLink, mainXslLink;

        public virtual string CommonViewFields { get; set; }
        public virtual string QueryOverride { get; set; }
        public virtual string HeaderXslLink { get { return headerXslLink; } set { headerXslLink = ManagedLink(value); } }
        public virtual string ItemXslLink { get { return itemXslLink; } set { itemXslLink = ManagedLink(value); } }
        public virtual string MainXslLink { get { return mainXslLink; } set { mainXslLink = ManagedLink(value); } }
        public string ListName { get; set; }

        /// <summary>The id of the list to query; it wins over ListName.</summary>
        public string ListGuid { get; set; }
        public string WebUrl { get; set; }

        /// <summary>SharePoint fixes up a managed link against the current site collection, so without a request the setter throws.</summary>
        internal static string ManagedLink(string value)
        {
            if (SPContext.Current == null)
                throw new InvalidOperationException("A managed link needs the current site collection.");
            return value;
        }

        /// <summary>The rows of the query: WebId, ListId, ID, Title and the common view fields of each item.</summary>
        public DataTable Data { get; private set; }

        protected override string GetXslLink()
        {
            return MainXslLink;
        }

        // The query runs before rendering, after the part's own load.
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            Data = new DataTable();
            foreach (string column in new[] { "WebId", "ListId", "ID", "Title" })
                Data.Columns.Add(column);
            string[] fields = string.IsNullOrEmpty(CommonViewFields) ? new string[0] : CommonViewFields.Split(';');
            foreach (string field in fields)
                if (field.Length > 0)
                    Data.Columns.Add(field.Split(',')[0]);
            if (string.IsNullOrEmpty(ListName) && string.IsNullOrEmpty(ListGuid)) return;
            SPWeb web = string.IsNullOrEmpty(WebUrl) ? SPContext.Current.Web : SPContext.Current.Site.OpenWeb(WebUrl);
            SPList list = string.IsNullOrEmpty(ListGuid) ? web.Lists[ListName] : web.Lists[new Guid(ListGuid)];
            foreach (SPListItem item in list.Items)
            {
                DataRow row = Data.NewRow();
                row["WebId"] = web.ID.ToString();
                row["ListId"] = list.ID.ToString();
                row["ID"] = item.ID;
                row["Title"] = item["Title"];
                foreach (DataColumn column in Data.Columns)
                    if (column.Ordinal > 3)
                        row[column] = item[column.ColumnName];
                Data.Rows.Add(row);
            }
        }

        protected override string GetXmlData()
        {
            XElement rows = new XElement("Rows");
            foreach (DataRow row in Data.Rows)
            {
                XElement element = new XElement("Row");
                foreach (DataColumn column in Data.Columns)
                    if (row[column] != DBNull.Value)
                        element.Add(new XAttribute(column.ColumnName, row[column]));
                rows.Add(element);
            }
            return new XElement("dsQueryResponse", rows).ToString();
        }
    }
}

namespace Microsoft.SharePoint.Publishing.WebControls
{
    /// <summary>MOSS Publishing's Table of Contents Web Part: the current web's sub-webs (Title, Url) as rows, rendered by MainXslLink.</summary>
    public class TableOfContentsWebPart : DataFormWebPart
    {
        private string headerXslLink, itemXslLink, mainXslLink;

        public virtual string HeaderXslLink { get { return headerXslLink; } set { headerXslLink = ContentByQueryWebPart.ManagedLink(value); } }
        public virtual string ItemXslLink { get { return itemXslLink; } set { itemXslLink = ContentByQueryWebPart.ManagedLink(value); } }
        public virtual string MainXslLink { get { return mainXslLink; } set { mainXslLink = ContentByQueryWebPart.ManagedLink(value); } }

        protected override string GetXslLink()
        {
            return MainXslLink;
        }

        protected override string GetXmlData()
        {
            XElement rows = new XElement("Rows");
            foreach (SPWeb web in SPContext.Current.Web.Webs)
                rows.Add(new XElement("Row", new XAttribute("Title", web.Title ?? ""), new XAttribute("Url", web.ServerRelativeUrl)));
            return new XElement("dsQueryResponse", rows).ToString();
        }
    }
}
