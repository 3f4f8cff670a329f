// Stand-in for SharePoint's Lists web service (/_vti_bin/Lists.asmx): GetListItems of a list of the request's web.
using System;
using System.Globalization;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;

namespace Microsoft.SharePoint.SoapServer
{
    [WebService(Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
    public class Lists : WebService
    {
        /// <summary>The list's items (every folder's), as rows with ows_ attributes: ID, Title, FileRef, Modified, _ModerationStatus.</summary>
        [WebMethod]
        [SoapDocumentMethod("http://schemas.microsoft.com/sharepoint/soap/GetListItems")]
        public XmlNode GetListItems(string listName, string viewName, XmlNode query, XmlNode viewFields, string rowLimit, XmlNode queryOptions, string webID)
        {
            // In this stub, viewName, query, viewFields, queryOptions and webID have no effect and
            // the list always comes from the current web, unlike SharePoint, which filters and
            // shapes the rows by them.
            SPList list = SPContext.Current.Web.Lists[listName];
            XmlDocument document = new XmlDocument();
            XmlElement listItems = document.CreateElement("listitems", "http://schemas.microsoft.com/sharepoint/soap/");
            XmlElement data = document.CreateElement("rs", "data", "urn:schemas-microsoft-com:rowset");
            listItems.AppendChild(data);
            int limit = string.IsNullOrEmpty(rowLimit) ? int.MaxValue : int.Parse(rowLimit, CultureInfo.InvariantCulture);
            int count = 0;
            foreach (SPListItem item in list.Items)
            {
                if (count++ == limit) break;
                XmlElement row = document.CreateElement("z", "row", "#RowsetSchema");
                row.SetAttribute("ows_ID", item.ID.ToString(CultureInfo.InvariantCulture));
                if (item["Title"] != null)
                    row.SetAttribute("ows_Title", (string)item["Title"]);
                if (item.File != null)
                    row.SetAttribute("ows_FileRef", item.ID + ";#" + item.File.ServerRelativeUrl);
                if (item["Modified"] is DateTime)
                    row.SetAttribute("ows_Modified", ((DateTime)item["Modified"]).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                if (item.ParentList.BaseTemplate == SPListTemplateType.DocumentLibrary)
                    row.SetAttribute("ows__ModerationStatus", Convert.ToString(item["_ModerationStatus"] ?? 0, CultureInfo.InvariantCulture));
                data.AppendChild(row);
            }
            data.SetAttribute("ItemCount", Math.Min(count, limit).ToString(CultureInfo.InvariantCulture));
            return listItems;
        }
    }
}
