/*
 * Lists the resources that link to a given URL, using the dependency map stored for the current
 * site collection. On the first request the URL comes from the Url query parameter, which also
 * fills tbUrl; on a postback Search_Click takes it from tbUrl, and both paths go through ShowData.
 * ShowData finds resources whose Url matches exactly, collects the dependency rows that name them
 * as link target, and binds those rows to rptReferers. The repeater's item handler then shows each
 * row's source URL.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using System.Security.Permissions;
using System.IO;
using System.Data;

namespace Weltevik.Wss3.DependencySpiderSolution
{
    public class UrlReferers : LayoutsPageBase
    {
        protected PlaceHolder MainContent;
        protected Repeater rptReferers;
        protected TextBox tbUrl;
        protected Button btnSearch;

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Applies the same rule as the dependency page: absolute URLs pass only with http or
        /// https, and relative ones pass unless a colon comes before any '/', '?' or '#'.
        /// </summary>
        private static bool IsLinkableUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri))
                return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
            int colon = url.IndexOf(':');
            int delimiter = url.IndexOfAny(new char[] { '/', '?', '#' });
            return colon < 0 || (delimiter >= 0 && delimiter < colon);
        }

        public void Search_Click(Object sender, EventArgs e)
        {
            ShowData(tbUrl.Text);
        }

        private void ShowData(string url)
        {
            // An empty or null URL binds nothing.
            if (string.IsNullOrEmpty(url) == false)
            {

                SPSite thisSite = SPContext.Current.Site;
                DependencyMapStorageCollection storageCollection = new DependencyMapStorageCollection(thisSite.WebApplication);

                DependencyMapStorage storage = storageCollection.GetValue<DependencyMapStorage>(thisSite.ID);

                if (storage != null && string.IsNullOrEmpty(storage.dependencymap) == false)
                {
                    DependencyMap dataSet = new DependencyMap();

                    StringReader reader = new StringReader(storage.dependencymap);

                    dataSet.ReadXml(reader);

                    reader.Close();

                    // Doubles single quotes for the DataTable filter syntax, so a'b.aspx becomes
                    // 'a''b.aspx', and the match must equal the whole stored Url text.
                    DependencyMap.ResourceRow[] resources = (DependencyMap.ResourceRow[])dataSet.Resource.Select(string.Format("Url='{0}'", url.Replace("'", "''")));

                    List<DependencyMap.DependencyRow> referers = new List<DependencyMap.DependencyRow>();
                    foreach (DependencyMap.ResourceRow res in resources)
                    {
                        DependencyMap.DependencyRow[] deps = res.GetDependencyRowsByResource_Link_Dependency();
                        foreach (DependencyMap.DependencyRow dep in deps)
                        {
                            referers.Add(dep);
                        }
                    }
                    rptReferers.DataSource = referers;
                    // Attaches the handler just before DataBind so it runs for these rows.
                    rptReferers.ItemDataBound += new RepeaterItemEventHandler(rptReferers_ItemDataBound);
                    rptReferers.DataBind();
                }
            }
        }

        private void rptReferers_ItemDataBound(object sender, System.Web.UI.WebControls.RepeaterItemEventArgs e)
        {
            // Handles only data items, because header and footer items carry no DependencyRow.
            if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
            {
                DependencyMap.DependencyRow dataItem = (DependencyMap.DependencyRow)e.Item.DataItem;

                // The item template must contain controls with the IDs listitem and hyperlink; if
                // either is missing, the item is left unfilled.
                HtmlControl item = (HtmlControl)e.Item.FindControl("listitem");
                HyperLink ReferedUrl = (HyperLink)e.Item.FindControl("hyperlink");

                if (dataItem != null && item != null && ReferedUrl != null)
                {
                    item.Attributes.Add("class", "referer");

                    // The referrer shown is the source side of the dependency row.
                    DependencyMap.ResourceRow res = dataItem.ResourceRowByFK_Resource_Source_Dependency;
                    if (IsLinkableUrl(res.Url))
                        ReferedUrl.NavigateUrl = res.Url;
                    // HyperLink renders Text as is, so the URL is HTML-encoded to appear as
                    // literal text.
                    ReferedUrl.Text = HttpUtility.HtmlEncode(res.Url);
                }
            }
        }


        protected override void CreateChildControls()
        {
            // Reads the query string only on the first request; on postback tbUrl keeps the typed
            // value and Search_Click runs the search.
            if (IsPostBack == false)
            {
                string url = HttpContext.Current.Request.QueryString["Url"];
                tbUrl.Text = url;
                ShowData(url);
            }
             base.CreateChildControls();
        }
    }
}
