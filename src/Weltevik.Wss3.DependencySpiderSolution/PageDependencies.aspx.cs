/*
 * Renders the dependency map entries stored for the current site collection as nested HTML lists
 * for one SharePoint file. CreateChildControls takes the file from an absolute pageurl query
 * parameter or, when that is absent, from an ItemUrl resolved against the current web, and passes
 * it to ShowDependencies. ShowDependencies parses the stored XML map and finds the resources whose
 * SPID equals the file's unique ID. For each one it lists the resources that link to it and the
 * resources it links to. IsLinkableUrl decides which URLs become clickable links and which are
 * shown as plain text.
 */
using System;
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

namespace Weltevik.Wss3.DependencySpiderSolution
{
    public class PageDependencies : LayoutsPageBase
    {
        protected PlaceHolder MainContent;

        protected void Page_Load(object sender, EventArgs e)
        {
        }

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

        private void ShowDependencies(SPFile file)
        {
            // A missing file renders nothing, not even the outer list.
            if (file.Exists == false)
            {
                return;
            }
            HtmlGenericControl OuterList = new HtmlGenericControl("UL");
            OuterList.Attributes.Add("class", "Dependencies");
            MainContent.Controls.Add(OuterList);

            SPSite thisSite = SPContext.Current.Site;
            DependencyMapStorageCollection storageCollection = new DependencyMapStorageCollection (thisSite.WebApplication);

            DependencyMapStorage storage = storageCollection.GetValue<DependencyMapStorage>(thisSite.ID);
            // Without stored map data the outer list is rendered empty.
            if (storage != null && string.IsNullOrEmpty(storage.dependencymap) == false)
            {
                DependencyMap dataSet = new DependencyMap();

                StringReader reader = new StringReader(storage.dependencymap);

                dataSet.ReadXml(reader);

                reader.Close();

                // Filters on SPID against the file's GUID text, and every matching resource gets
                // its own list item with two nested lists.
                DependencyMap.ResourceRow[] resources = (DependencyMap.ResourceRow[])dataSet.Resource.Select(string.Format("SPID='{0}'", file.UniqueId));

                foreach (DependencyMap.ResourceRow res in resources)
                {
                    HtmlGenericControl item = new HtmlGenericControl("LI");
                    item.InnerText = "Resource: " + res.Url;
                    OuterList.Controls.Add(item);
                    HtmlGenericControl resourcelist = new HtmlGenericControl("UL");
                    item.Controls.Add(resourcelist);

                    // These are rows whose link target is this resource, and each is shown by its
                    // source resource's URL.
                    DependencyMap.DependencyRow[] depsWhereLink = res.GetDependencyRowsByResource_Link_Dependency();
                    foreach (DependencyMap.DependencyRow d in depsWhereLink)
                    {
                        HtmlGenericControl src = new HtmlGenericControl("LI");
                        src.InnerText = "Dependency: ";
                        resourcelist.Controls.Add(src);
                        HyperLink sr = new HyperLink();
                        if (IsLinkableUrl(d.ResourceRowByFK_Resource_Source_Dependency.Url))
                            sr.NavigateUrl = d.ResourceRowByFK_Resource_Source_Dependency.Url;
                        // HyperLink renders Text without encoding, so the URL is HTML-encoded to
                        // appear as literal text; a URL that IsLinkableUrl rejects gets no
                        // NavigateUrl and shows as text only.
                        sr.Text = HttpUtility.HtmlEncode(d.ResourceRowByFK_Resource_Source_Dependency.Url);
                        src.Controls.Add(sr);
                    }

                    HtmlGenericControl depndencylist = new HtmlGenericControl("UL");
                    item.Controls.Add(depndencylist);

                    // These are rows whose source is this resource, and each is shown by the
                    // resource it links to.
                    DependencyMap.DependencyRow[] dependencies = res.GetDependencyRowsByFK_Resource_Source_Dependency();
                    foreach (DependencyMap.DependencyRow dep in dependencies)
                    {
                        DependencyMap.ResourceRow depres = dep.ResourceRowByResource_Link_Dependency;

                        HtmlGenericControl dependency = new HtmlGenericControl("LI");
                        dependency.InnerText = "Link: ";
                        depndencylist.Controls.Add(dependency);
                        HyperLink d = new HyperLink();
                        dependency.Controls.Add(d);
                        if (IsLinkableUrl(depres.Url))
                            d.NavigateUrl = depres.Url;
                        d.Text = HttpUtility.HtmlEncode(depres.Url);
                        // Uses the dependency's Type, when present, as the CSS class of the list
                        // item.
                        if (!dep.IsTypeNull())
                            dependency.Attributes.Add("class", dep.Type);
                        // Sets the link status class: a null Error gives "unknown", true gives
                        // "error" plus the HTML-encoded content type in parentheses, and false
                        // leaves the link without a class.
                        if (depres.IsErrorNull())
                        {
                            d.Attributes.Add("class", "unknown");
                
                        }
                        else if (depres.Error==true)
                        {
                            d.Attributes.Add("class", "error");
                            d.Text += " ("+HttpUtility.HtmlEncode(depres.ContentType)+")";
                        }
                    }
                }
            }
        }


        protected override void CreateChildControls()
        {
            // An absolute pageurl opens its own SPSite and web, so it can point outside the
            // current site collection; both objects are disposed after rendering.
            string pageUrl = HttpContext.Current.Request.QueryString["pageurl"];

            if (string.IsNullOrEmpty(pageUrl) == false)
            {
                using (SPSite site = new SPSite(pageUrl))
                {
                    using (SPWeb web = site.OpenWeb(pageUrl, false))
                    {
                        SPFile file = web.GetFile(pageUrl);
                        ShowDependencies(file);
                    }
                }
            }
            else
            {
                // Otherwise resolves ItemUrl, the parameter DependencyQuickAccessButton sends,
                // against the current web, which is reopened by ID so the using blocks can dispose
                // it.
                string itemUrl = HttpContext.Current.Request.QueryString["ItemUrl"];

                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                    {
                        SPFile file = web.GetFile(itemUrl);
                        ShowDependencies(file);
                    }
                }
            }
             base.CreateChildControls();
        }
    }
}
