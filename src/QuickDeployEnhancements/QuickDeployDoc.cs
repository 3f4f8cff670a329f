using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using Microsoft.SharePoint.Publishing;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using Microsoft.SharePoint.Deployment;
using Microsoft.SharePoint.Publishing.Administration;

namespace QuickDeployEnhancements
{
    public class QuickDeployDoc : LayoutsPageBase
    {
        public void AddToQuickDeployment(string siteUrl, string webUrl, string itemUrl)
        {
            // The request context is saved so the finally block can put it back even when the
            // deployment call throws.
            var httpcontext = HttpContext.Current;
            try
            {
                // With HttpContext.Current null, the SPSite and SPWeb below are not bound to the
                // current request.
                HttpContext.Current = null;
                using (var siteCollection = new SPSite(siteUrl))
                {
                    using (var web = siteCollection.OpenWeb(webUrl))
                    {
                        // Unsafe updates are allowed only around the quick deploy call and are
                        // turned off again before Update.
                        web.AllowUnsafeUpdates = true;
                        ContentDeploymentJob.AddQuickDeployObject(web, SPDeploymentObjectType.File, itemUrl);
                        web.AllowUnsafeUpdates = false;
                        web.Update();
                    }
                }
            }
            finally
            {
                HttpContext.Current = httpcontext;
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                string siteUrl = Request["SiteUrl"];
                string webUrl = SPContext.Current.Web.Url;
                string itemUrl = Request["ItemUrl"];
                // webUrl becomes what follows the current web's URL inside SiteUrl. With a current
                // web URL of 25 characters, the first 25 characters of SiteUrl are dropped. A
                // shorter SiteUrl throws, and the catch below wraps it.
                webUrl = siteUrl.Remove(0, webUrl.Length);
                AddToQuickDeployment(siteUrl, webUrl, itemUrl);

                // go back to the return url only when it is on this server, else to the web
                Uri returnUrl = new Uri(Request.Url, Request["returnurl"] ?? SPContext.Current.Web.Url);
                if (returnUrl.GetLeftPart(UriPartial.Authority) != Request.Url.GetLeftPart(UriPartial.Authority)) returnUrl = new Uri(SPContext.Current.Web.Url);
                // JavaScriptStringEncode keeps the path inside the single-quoted script literal.
                ClientScript.RegisterClientScriptBlock(GetType(), "GoBack", "function GoBack(){document.location='" + HttpUtility.JavaScriptStringEncode(returnUrl.PathAndQuery + returnUrl.Fragment) + "';}", true);
            }
            catch (Exception ex)
            {
                throw new Exception("Could not save document to Quick Deploy job. " + ex.ToString());
            }
        }

        protected override void RenderChildren(System.Web.UI.HtmlTextWriter writer)
        {
            try
            {
                string siteUrl = Request["SiteUrl"];
                string webUrl = SPContext.Current.Web.Url;
                string itemUrl = Request["ItemUrl"];
                webUrl = siteUrl.Remove(0, webUrl.Length);
                using (var site = new SPSite(siteUrl))
                {
                    using (var web = site.OpenWeb(webUrl))
                    {
                        var item = web.GetListItem(itemUrl);
                        HyperLink hl = new HyperLink();
                        hl.NavigateUrl = item.ParentList.DefaultViewUrl;
                        hl.Text = item.ParentList.Title;
                        // Each control is inserted at index 0. Walking up from the list to the
                        // root therefore leaves the breadcrumb in root-first order: root > ... >
                        // web > list.
                        Master.FindControl("PlaceHolderTitleBreadcrumb").FindControl("ContentMap").Controls.AddAt(0, hl);
                        SPWeb parent = item.ParentList.ParentWeb;
                        while (parent != null)
                        {
                            Master.FindControl("PlaceHolderTitleBreadcrumb").FindControl("ContentMap").Controls.AddAt(0, new LiteralControl(" > "));
                            hl = new HyperLink();
                            hl.NavigateUrl = parent.ServerRelativeUrl;
                            hl.Text = parent.Title;
                            Master.FindControl("PlaceHolderTitleBreadcrumb").FindControl("ContentMap").Controls.AddAt(0, hl);
                            parent = parent.ParentWeb;
                        }
                    }
                }
            }
            catch { }
            // Failures above are swallowed, so the breadcrumb stays unchanged and the page still
            // renders.
            base.RenderChildren(writer);
        }
    }
}
