/*
 * Serves a layouts page that adds one document to the Quick Deploy queue of a publishing site and
 * shows the outcome. Page_Load reads SiteUrl and ItemUrl from the request and derives the web URL
 * by trimming SiteUrl. It queues the item through AddToQuickDeployment only when the caller
 * belongs to the root web's "Quick Deploy Users" group. It then registers a GoBack script that
 * points at a same-host return address. RenderChildren separately reopens the item to prepend a
 * web-and-list breadcrumb, and any failure there is swallowed so the page still renders.
 */
using System;
using Microsoft.SharePoint;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.Administration;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Deployment;
using Microsoft.SharePoint.WebControls;

namespace Weltevik.Moss2007.QuickDeployEnhancements
{
    public class QuickDeployDoc : LayoutsPageBase
    {

        /// <summary>
        /// Result text for the user, set by Page_Load to one of three messages: queued, not a group
        /// member, or failed.
        /// </summary>
        protected System.Web.UI.WebControls.Label Label1;

        /// <summary>
        /// Specifies the rights that are required to use this page. This page requires EditListItems.
        /// </summary>
        protected override Microsoft.SharePoint.SPBasePermissions RightsRequired
        {
            get
            {
                // The caller needs the base page's rights plus EditListItems; missing either one
                // denies access to the page.
                return base.RightsRequired | SPBasePermissions.EditListItems;
            }

        }

        /// <summary>
        /// Adds a document to the QuickDeploy Items list in the current web.
        /// </summary>
        /// <param name="siteUrl">The url of the sitecollection</param>
        /// <param name="webUrl">The url of the web</param>
        /// <param name="itemUrl">The url of the item to add.</param>
        public void AddToQuickDeployment(string siteUrl, string webUrl, string itemUrl)
        {
            // The caller's context is saved because it is cleared for the SharePoint calls below
            // and must be put back afterwards.
            HttpContext tempHttpContext = HttpContext.Current;
            try
            {
                // The finally block restores the saved context even when opening the site or
                // queuing the item throws.
                HttpContext.Current = null;
                using (SPSite siteCollection = new SPSite(siteUrl))
                {
                    using (SPWeb web = siteCollection.OpenWeb(webUrl))
                    {
                        // Unsafe updates are switched on only around the queue call and off again
                        // before web.Update().
                        web.AllowUnsafeUpdates = true;
                        // The item is always queued as a file object, whatever kind of item
                        // itemUrl points at.
                        ContentDeploymentJob.AddQuickDeployObject(web, SPDeploymentObjectType.File, itemUrl);
                        web.AllowUnsafeUpdates = false;
                        web.Update();
                    }
                }
            }
            finally
            {
                HttpContext.Current = tempHttpContext;
            }
        }

        /// <summary>
        /// Handles the Load event of the page.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">A <see cref="T:System.EventArgs"/> that contains the event data.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                String siteUrl = Request["SiteUrl"];
                //Web url needs to be relative.
                String serverRelativeWebUrl = SPContext.Current.Web.Url;
                String itemUrl = Request["ItemUrl"];
                serverRelativeWebUrl = siteUrl.Remove(0, serverRelativeWebUrl.Length);

                SPGroup sPGroup = null;

                try
                {
                    // The group indexer throws when no group has this name; the catch logs a
                    // warning and leaves sPGroup null.
                    sPGroup = SPContext.Current.Site.RootWeb.Groups["Quick Deploy Users"];
                }
                catch
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        System.Diagnostics.EventLog.WriteEntry(this.GetType().FullName, "Unable to retrieve the Quick Deploy group", System.Diagnostics.EventLogEntryType.Warning);
                    });
                }

                // A missing group and a non-member are handled the same way: nothing is queued and
                // the membership message is shown.
                if (sPGroup != null && sPGroup.ContainsCurrentUser)
                {
                    AddToQuickDeployment(siteUrl, serverRelativeWebUrl, itemUrl);
                    this.Label1.Text = "The item has been added to the next Quick Deploy job.";
                }
                else
                {
                    this.Label1.Text = "You are not part of the Quick Deploy Users group. Please ask your Site Administrator to make you member of this group.";
                }
                //Go back to the return url only when it is on this server, else to the web.
                Uri returnUrl = new Uri(Request.Url, Request["returnurl"] ?? SPContext.Current.Web.Url);
                if (returnUrl.GetLeftPart(UriPartial.Authority) != Request.Url.GetLeftPart(UriPartial.Authority)) returnUrl = new Uri(SPContext.Current.Web.Url);
                // Only the path, query and fragment are written into the script, so GoBack always
                // navigates on the current host.
                ClientScript.RegisterClientScriptBlock(this.GetType(), "GoBack", "function GoBack(){document.location='" + HttpUtility.JavaScriptStringEncode(returnUrl.PathAndQuery + returnUrl.Fragment) + "';}", true);
            }
            catch (Exception ex)
            {
                // Any failure above, including a bad SiteUrl, replaces the label text and is
                // written to the event log as an error.
                this.Label1.Text = "Could not save document to Quick Deploy job.";
                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    System.Diagnostics.EventLog.WriteEntry(this.GetType().FullName, "Could not save document to Quick Deploy job.\r\n" + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                });
            }
        }

        /// <summary>
        /// Builds the breadcrumb by inserting at index 0 of ContentMap, so the last control
        /// inserted ends up first. For a list "Docs" in web "News" under root "Home", the result is
        /// Home &gt; News &gt; Docs.
        /// </summary>
        protected override void RenderChildren(System.Web.UI.HtmlTextWriter writer)
        {
            try
            {
                String sourceSiteUrl = Request["SiteUrl"];
                //Web url needs to be relative.
                String sourceServerRelativeWebUrl = SPContext.Current.Web.Url;
                String sourceItemUrl = Request["ItemUrl"];
                sourceServerRelativeWebUrl = sourceSiteUrl.Remove(0, sourceServerRelativeWebUrl.Length);
                using (SPSite site = new SPSite(sourceSiteUrl))
                {
                    using (SPWeb web = site.OpenWeb(sourceServerRelativeWebUrl))
                    {
                        SPListItem list_item = web.GetListItem(sourceItemUrl);
                        HyperLink webUrl = new HyperLink();

                        // The list link is inserted first, so it ends up rightmost.
                        webUrl.NavigateUrl = list_item.ParentList.DefaultViewUrl;
                        webUrl.Text = list_item.ParentList.Title;
                        Master.FindControl("PlaceHolderTitleBreadcrumb").FindControl("ContentMap").Controls.AddAt(0, webUrl);

                        SPWeb parentWeb = list_item.ParentList.ParentWeb;

                        // The loop climbs parent webs until ParentWeb is null at the site
                        // collection root, adding a separator and a link for each web.
                        while (parentWeb != null)
                        {
                            Master.FindControl("PlaceHolderTitleBreadcrumb").FindControl("ContentMap").Controls.AddAt(0, new LiteralControl(" > "));
                            webUrl = new HyperLink();
                            webUrl.NavigateUrl = parentWeb.ServerRelativeUrl;
                            webUrl.Text = parentWeb.Title;
                            Master.FindControl("PlaceHolderTitleBreadcrumb").FindControl("ContentMap").Controls.AddAt(0, webUrl);

                            parentWeb = parentWeb.ParentWeb;
                        }
                    }
                }
            }
            catch
            {
                //Intentionally left blank, this renderer just adds presentational value.
            }
            // Runs whether or not the breadcrumb was added.
            base.RenderChildren(writer);
        }
    }
}
