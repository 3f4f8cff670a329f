/*
 * Lists the change-log entries of the current site collection in a grid. The entries are filtered
 * by four toolbar menus: the selected content deployment path or start time gives the first change
 * token, and the checked object and change types switch query flags on or off. Populate builds the
 * query, pages through site.GetChanges until a page holds other than 1000 entries, and binds the
 * collected changes to gvChanges, or shows lblNoChanges when none come back. OnLoad runs it on the
 * first request and btnRefresh_Click on the refresh postback, both under elevated privileges.
 * gvChanges_RowDataBound then fills each row, numbering rows through the index field and caching
 * the looked-up title, URL and user per change token.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Publishing.Administration;
using Microsoft.SharePoint.Deployment;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Caching;
using System.Web.UI.WebControls;


namespace Weltevik.Moss2007.ContentChangesOverviewSolution
{
    public class ChangesOverview : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        protected Label lblNoChanges;
        protected SPGridView gvChanges;
        protected ChangeTypesMenuButton menuChangeTypes;
        protected ObjectTypesMenuButton menuObjecTypes;
        protected CDPathMenuButton menuCDPath;
        protected StartTimeMenuButton menuStarttime;

        /// <summary>
        /// Running row number shown in each row's first cell; it is incremented once per data row
        /// while the grid binds, so the first change shown gets 1.
        /// </summary>
        int index = 0;

        protected override void OnLoad(EventArgs e)
        {
            // OnLoad does not query again on postbacks, so choosing a menu entry alone leaves the
            // grid as it was until btnRefresh_Click runs Populate.
            if (!base.IsPostBack)
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    this.Populate();
                });
            base.OnLoad(e);
        }

        /// <summary>
        /// Builds the change query from the current menu selections, reads every matching change
        /// page by page and binds them to the grid. It opens its own SPSite from the context site's
        /// ID, so when called inside RunWithElevatedPrivileges the site object is created under the
        /// elevated identity rather than reusing the user's context object.
        /// </summary>
        private void Populate()
        {
            //Create a query and pass the time interval as parameter.
            //Should need elevated privileges to the site where we use this code.
            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            {
                // Both arguments switch on all object types and all change types; each flag
                // assigned below is then overwritten from the menus, so these defaults survive
                // only for flags not assigned here.
                SPChangeQuery qry = new SPChangeQuery(true, true);
                // Guid.Empty means no deployment path is selected. For a selected path, the status
                // entry of object type Site whose Id equals this site collection's ID supplies the
                // change token of its last export, and the query starts from that token.
                if (!menuCDPath.CDPath.Equals(Guid.Empty))
                {
                    //We want to start retrieving changes from the time when the lat export for this CD path starts
                    ContentDeploymentPath cdPath = ContentDeploymentPath.GetInstance(menuCDPath.CDPath);
                    foreach (DeploymentStatus s in cdPath.DeploymentStatusDictionary.Values)
                    {
                        if (s.ObjectType == SPDeploymentObjectType.Site && site.ID.Equals(s.Id))
                        {
                            SPChangeToken lastPublishToken = new SPChangeToken(s.LastExportChangeToken);
                            qry.ChangeTokenStart = lastPublishToken;
                        }
                    }
                }

                // A start time other than All replaces any token taken from the deployment path
                // because it is assigned afterwards; e.g. with a path selected and OneWeekAgo
                // chosen, the query starts at UtcNow minus 7 days. With All, the path token, or
                // none, stays in place.
                if (menuStarttime.Ago != StartTimeMenuButton.EnumAgo.All)
                {
                    DateTime ago = DateTime.MinValue;
                    switch (menuStarttime.Ago)
                    {
                        case StartTimeMenuButton.EnumAgo.OneDayAgo:
                            ago = DateTime.UtcNow.AddDays(-1);
                            break;
                        case StartTimeMenuButton.EnumAgo.OneHourAgo:
                            ago = DateTime.UtcNow.AddHours(-1);
                            break;
                        case StartTimeMenuButton.EnumAgo.OneMonthAgo:
                            ago = DateTime.UtcNow.AddMonths(-1);
                            break;
                        case StartTimeMenuButton.EnumAgo.OneWeekAgo:
                            ago = DateTime.UtcNow.AddDays(-7);
                            break;
                        case StartTimeMenuButton.EnumAgo.TwoWeeksAgo:
                            ago = DateTime.UtcNow.AddDays(-14);
                            break;
                    }
                    // Builds a site-scoped token from a UTC time instead of a stored token.
                    // AddMonths keeps the day of the month where it can and clamps to the month's
                    // last day otherwise.
                    qry.ChangeTokenStart = new SPChangeToken(SPChangeCollection.CollectionScope.Site, site.ID, ago);
                }


                // Each object-type flag is true only when its bit is set in the menu's checked
                // value; with nothing checked, every object-type flag assigned here is false.
                qry.Alert = (menuObjecTypes.CheckedMenuItemIds & ObjectTypesMenuButton.enumObjectTypes.Alert) != 0;
                qry.ContentType = (menuObjecTypes.CheckedMenuItemIds & ObjectTypesMenuButton.enumObjectTypes.ContentType) != 0;
                qry.Field = (menuObjecTypes.CheckedMenuItemIds & ObjectTypesMenuButton.enumObjectTypes.Field) != 0;
                qry.File = (menuObjecTypes.CheckedMenuItemIds & ObjectTypesMenuButton.enumObjectTypes.File) != 0;
                qry.Folder = (menuObjecTypes.CheckedMenuItemIds & ObjectTypesMenuButton.enumObjectTypes.Folder) != 0;
                qry.Group = (menuObjecTypes.CheckedMenuItemIds & ObjectTypesMenuButton.enumObjectTypes.Group) != 0;
                qry.Item = (menuObjecTypes.CheckedMenuItemIds & ObjectTypesMenuButton.enumObjectTypes.Item) != 0;
                qry.List = (menuObjecTypes.CheckedMenuItemIds & ObjectTypesMenuButton.enumObjectTypes.List) != 0;
                qry.Navigation = (menuObjecTypes.CheckedMenuItemIds & ObjectTypesMenuButton.enumObjectTypes.Navigation) != 0;
                qry.SecurityPolicy = (menuObjecTypes.CheckedMenuItemIds & ObjectTypesMenuButton.enumObjectTypes.SecurityPolicy) != 0;
                qry.Site = (menuObjecTypes.CheckedMenuItemIds & ObjectTypesMenuButton.enumObjectTypes.Site) != 0;
                qry.User = (menuObjecTypes.CheckedMenuItemIds & ObjectTypesMenuButton.enumObjectTypes.User) != 0;
                qry.View = (menuObjecTypes.CheckedMenuItemIds & ObjectTypesMenuButton.enumObjectTypes.View) != 0;
                qry.Web = (menuObjecTypes.CheckedMenuItemIds & ObjectTypesMenuButton.enumObjectTypes.Web) != 0;

                // Change-type flags are taken the same way from the change-type menu.
                qry.Add = (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.Add) != 0;
                qry.Delete = (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.Delete) != 0;
                qry.Move = (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.Move) != 0;
                // Navigation is both an object type and a change type here, so &= keeps it on only
                // when it is checked in both menus; e.g. checked as an object type but not as a
                // change type gives false.
                qry.Navigation &= (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.Navigation) != 0;
                qry.GroupMembershipAdd = (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.GroupMembershipAdd) != 0;
                qry.GroupMembershipDelete = (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.GroupMembershipDelete) != 0;
                qry.RoleAssignmentAdd = (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.RoleAssignmentAdd) != 0;
                qry.RoleAssignmentDelete = (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.RoleAssignmentDelete) != 0;
                qry.RoleDefinitionAdd = (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.RoleDefinitionAdd) != 0;
                qry.RoleDefinitionDelete = (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.RoleDefinitionDelete) != 0;
                qry.RoleDefinitionUpdate = (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.RoleDefinitionUpdate) != 0;
                qry.Rename = (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.Rename) != 0;
                qry.Restore = (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.Restore) != 0;
                qry.SystemUpdate = (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.SystemUpdate) != 0;
                qry.Update = (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.Update) != 0;

                //Execute the query.
                List<SPChange> changes = new List<SPChange>();

                // data stays null until the first page is read; the catch below uses that to allow
                // its fallback only on the first call.
                SPChangeCollection data = null;
                // Each pass reads one page and moves the start token to that page's last token, so
                // the next pass continues after it; a page of exactly 1000 entries is taken to
                // mean more may follow.
                do
                {
                    try
                    {
                        //At some time we get a 'change token error', because we received too many requests. (In the meantime, changes are retrieved from the cache...
                        data = site.GetChanges(qry);
                    }
                    catch
                    {
                        // If the first call fails while a start token is set, it is retried once
                        // with no start token, i.e. from the start of the available change log. A
                        // failure on a later page, or with no token set, is rethrown, and an
                        // exception from the retry leaves Populate.
                        if (qry.ChangeTokenStart != null && data == null)
                        {
                            qry.ChangeTokenStart = null;
                            data = site.GetChanges(qry);
                        }
                        else
                            throw;
                    }
                    // Changes from all pages are collected in one list so they can be bound to the
                    // grid at once.
                    foreach (SPChange change in data)
                    {
                        changes.Add(change);
                    }
                    qry.ChangeTokenStart = data.LastChangeToken;
                }
                while (data.Count == 1000);

                // With no changes the grid is hidden and the label is shown in its place.
                if (data != null && changes.Count > 0)
                {
                    this.gvChanges.DataSource = changes;
                    this.gvChanges.DataBind();
                    this.gvChanges.Visible = true;
                    this.lblNoChanges.Visible = false;
                }
                else
                {
                    this.gvChanges.Visible = false;
                    this.lblNoChanges.Visible = true;
                }
            }
        }

        /// <summary>
        /// Reloads the grid with the current menu selections under elevated privileges, as OnLoad
        /// does on the first request.
        /// </summary>
        public void btnRefresh_Click(object sender, EventArgs e)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                this.Populate();
            });
        }

        /// <summary>
        /// Fills the six template cells of each data row by position: index, time, change type,
        /// object type, link and user. Header and footer rows are skipped.
        /// </summary>
        public void gvChanges_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                index++;
                SPChange change = (SPChange)e.Row.DataItem;

                Label lblIndex = (Label)(e.Row.Controls[0].FindControl("lblIndex"));
                lblIndex.Text = index.ToString();
                // The tooltip shows the change token, which is also the cache key used below.
                lblIndex.ToolTip = change.ChangeToken.ToString();

                Label lblTime = (Label)(e.Row.Controls[1].FindControl("lblTime"));
                // The change time is converted to the server's local time before display.
                lblTime.Text = change.Time.ToLocalTime().ToString();

                Label lblType = (Label)(e.Row.Controls[2].FindControl("lblChangeType"));
                lblType.Text = change.ChangeType.ToString();

                Label lblObjType = (Label)(e.Row.Controls[3].FindControl("lblType"));
                // The object type comes from the runtime class name with the SPChange prefix
                // removed, e.g. SPChangeItem shows as Item and SPChangeWeb as Web.
                lblObjType.Text = change.GetType().Name.Replace("SPChange", "");

                HyperLink hlItem = (HyperLink)(e.Row.Controls[4].FindControl("hlItem"));

                Label lblUser = (Label)(e.Row.Controls[5].FindControl("lblUser"));
                // Placeholder that stays if the lookup below fails.
                lblUser.Text = "<unknown>";


                Cache cache = HttpContext.Current.Cache;

                // The change's own site collection is opened for the lookup and disposed after
                // this row.
                using (SPSite site = new SPSite(change.SiteId))
                {
                    // Any exception inside is swallowed: that row keeps an empty link and
                    // <unknown> as user, while the other rows still bind.
                    try
                    {
                        //We use the HttpContext.Current.Cache, because it is always needed.
                        //Retrieving objects from the Contentdb all the time is expansive.
                        string key = string.Format("change_{0}", change.ChangeToken.ToString());
                        // Title, URL and user are looked up once per change token and kept in the
                        // ASP.NET cache with a 10-minute sliding expiry and no absolute expiry;
                        // low priority lets the cache drop them early under memory pressure.
                        RetrievedChangeInfo changeInfo = (RetrievedChangeInfo)cache.Get(key);
                        if (changeInfo == null)
                        {
                            //Get the attributes from the change.
                            changeInfo = SPChangeHelper.GetChangeInfo(change, site);
                            cache.Add(key, changeInfo, null, DateTime.MaxValue, new TimeSpan(0, 10, 0), System.Web.Caching.CacheItemPriority.Low, null);
                        }
                        // Values are HTML-encoded because HyperLink and Label write their Text
                        // into the page as is, so markup characters in titles or user names show
                        // as text.
                        hlItem.Text = HttpUtility.HtmlEncode(changeInfo.objectTitle);
                        hlItem.NavigateUrl = changeInfo.objectUrl;
                        lblUser.Text = HttpUtility.HtmlEncode(changeInfo.user);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
