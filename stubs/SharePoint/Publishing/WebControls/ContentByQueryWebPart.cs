// Stand-in for MOSS Publishing's Content Query Web Part: the items of a list (ListName, in the web WebUrl or the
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
        public virtual string CommonViewFields { get; set; }
        public virtual string QueryOverride { get; set; }
        public virtual string HeaderXslLink { get; set; }
        public virtual string ItemXslLink { get; set; }
        public virtual string MainXslLink { get; set; }
        public string ListName { get; set; }
        public string WebUrl { get; set; }

        /// <summary>The rows of the query: WebId, ListId, ID, Title and the common view fields of each item.</summary>
        public DataTable Data { get; private set; }

        protected override string GetXslLink()
        {
            return MainXslLink;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Data = new DataTable();
            foreach (string column in new[] { "WebId", "ListId", "ID", "Title" })
                Data.Columns.Add(column);
            string[] fields = string.IsNullOrEmpty(CommonViewFields) ? new string[0] : CommonViewFields.Split(';');
            foreach (string field in fields)
                if (field.Length > 0)
                    Data.Columns.Add(field.Split(',')[0]);
            if (string.IsNullOrEmpty(ListName)) return;
            SPWeb web = string.IsNullOrEmpty(WebUrl) ? SPContext.Current.Web : SPContext.Current.Site.OpenWeb(WebUrl);
            SPList list = web.Lists[ListName];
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
