/*
 * Shows the current site collection's changes in tvChanges as a tree of URL segments, one node per
 * segment, with each node's tooltip listing the change types recorded for that exact URL. Populate
 * builds the same change query from the four toolbar menus as the grid page, clears the tree and
 * pages through site.GetChanges. For each change it takes the object's URL from the ASP.NET cache
 * or looks it up, then walks that URL segment by segment, creating missing nodes under their
 * parents. OnLoad calls Populate on the first request and btnRefresh_Click on the refresh
 * postback, both under elevated privileges.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Publishing.Administration;
using Microsoft.SharePoint.Deployment;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Web.Caching;
using System.Web.UI.WebControls;


namespace Weltevik.Moss2007.ContentChangesOverviewSolution
{
    public class ChangesOverviewTree : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        protected SPTreeView tvChanges;
        protected ChangeTypesMenuButton menuChangeTypes;
        protected ObjectTypesMenuButton menuObjecTypes;
        protected CDPathMenuButton menuCDPath;
        protected StartTimeMenuButton menuStarttime;

        /// <summary>
        /// Only the first request queries here; later postbacks do not rebuild the tree until
        /// btnRefresh_Click runs Populate.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            if (!base.IsPostBack)
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    this.Populate();
                });
            base.OnLoad(e);
        }

        /// <summary>
        /// Builds the query as the grid page does, but places each change into the tree as soon as
        /// its page is read instead of collecting the changes first. A new SPSite is opened from
        /// the context site's ID, so it is created under the elevated identity when called inside
        /// RunWithElevatedPrivileges.
        /// </summary>
        private void Populate()
        {
            //Create a query and pass the time interval as parameter.
            //Should need elevated privileges to the site where we use this code.
            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            {
                // All object and change types start enabled; the menus overwrite every flag
                // assigned below.
                SPChangeQuery qry = new SPChangeQuery(true, true);
                // With a deployment path selected, the Site status entry matching this site
                // collection gives the token of its last export as the starting point.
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

                // Assigned after the path token, so any start time other than All replaces it;
                // with All the path token, or none, is kept.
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
                    // Site-scoped token built from a UTC time; e.g. OneHourAgo starts the query at
                    // UtcNow minus one hour.
                    qry.ChangeTokenStart = new SPChangeToken(SPChangeCollection.CollectionScope.Site, site.ID, ago);
                }


                // An object-type flag is true only when its bit is checked in the object-type
                // menu.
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

                qry.Add = (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.Add) != 0;
                qry.Delete = (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.Delete) != 0;
                qry.Move = (menuChangeTypes.CheckedMenuItemIds & ChangeTypesMenuButton.enumChangeTypes.Move) != 0;
                // Navigation stays on only when checked both as an object type and as a change
                // type, since &= combines it with the earlier assignment.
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

                this.tvChanges.Nodes.Clear();
                // The tree is cleared first so each run rebuilds it from scratch; the cache
                // reference is taken once and reused for every change.
                Cache cache = HttpContext.Current.Cache;

                // null until the first page succeeds, which limits the fallback in the catch to
                // the first call.
                SPChangeCollection data = null;
                do
                {
                    try
                    {
                        //At some time we get a 'change token error', because we received too many requests. (In the meantime, changes are retrieved from the cache...
                        data = site.GetChanges(qry);
                    }
                    catch
                    {
                        // A failing first call with a start token is retried once from the start
                        // of the change log; any other failure is rethrown.
                        if (qry.ChangeTokenStart != null && data == null)
                        {
                            qry.ChangeTokenStart = null;
                            data = site.GetChanges(qry);
                        }
                        else
                            throw;
                    }

                    // An empty page adds nothing, and the loop then ends because its count is not
                    // 1000.
                    if (data != null && data.Count > 0)
                    {
                        foreach (SPChange change in data)
                        {
                            // Each change's own site collection is opened for the lookup and
                            // disposed after that change.
                            using (SPSite contentSite = new SPSite(change.SiteId))
                            {
                                // Exceptions for one change are swallowed so the rest of the page
                                // is still placed; that change may then be missing from the tree
                                // or from its node's tooltip.
                                try
                                {
                                    //We use the HttpContext.Current.Cache, because it is always needed.
                                    //Retrieving objects from the Contentdb all the time is expansive.
                                    string key = string.Format("change_{0}", change.ChangeToken.ToString());
                                    // Cached per change token with a 10-minute sliding expiry, so
                                    // repeated refreshes skip the content database lookup.
                                    RetrievedChangeInfo changeInfo = (RetrievedChangeInfo)cache.Get(key);
                                    if (changeInfo == null)
                                    {
                                        //Get the attributes from the change.
                                        changeInfo = SPChangeHelper.GetChangeInfo(change, contentSite);
                                        cache.Add(key, changeInfo, null, DateTime.MaxValue, new TimeSpan(0, 10, 0), System.Web.Caching.CacheItemPriority.Low, null);
                                    }

                                    // Changes without an object URL get no node.
                                    if (!String.IsNullOrEmpty(changeInfo.objectUrl))
                                    {
                                        // FindNode matches a value path, the node Values joined by
                                        // tvChanges.PathSeparator; because each Value is one URL
                                        // segment, the full URL is found directly when the
                                        // separator is '/', the TreeView default.
                                        var node = tvChanges.FindNode(changeInfo.objectUrl);

                                        if (node == null)
                                        {
                                            Debug.WriteLine("Not found: '" + changeInfo.objectUrl + "'");
                                            //search for the leaf. If not yet found, add the leaf and all parents if needed
                                            var splitted = changeInfo.objectUrl.Split('/');
                                            var urlToFind = "";
                                            TreeNode parentNode = null;
                                            var depth = 0;
                                            foreach (var item in splitted)
                                            {
                                                // The separator goes before every segment except the
                                                // first, so the built path mirrors the original URL.
                                                if (depth > 0)
                                                    urlToFind += tvChanges.PathSeparator;
                                                depth += 1;
                                                urlToFind += item;
                                                Debug.WriteLine("Finding node: '" + urlToFind + "'");
                                                node = tvChanges.FindNode(urlToFind);
                                                if (node == null)
                                                {
                                                    //add node
                                                    var name = item;
                                                    // An empty segment, as from a leading slash, is
                                                    // labelled '/' but keeps the empty string as its
                                                    // value so the value paths still line up.
                                                    if (String.IsNullOrEmpty(name)) name = "/";

                                                    node = new TreeNode(name, item);
                                                    // The link is the path so far with exactly one
                                                    // leading slash, e.g. '/sites/a' at the third level;
                                                    // the empty first segment links to '/'.
                                                    node.NavigateUrl = "/" + urlToFind.TrimStart('/');
                                                    // A node without a previous segment becomes a root
                                                    // node; any other node goes under the node found or
                                                    // created for the previous segment.
                                                    if (parentNode != null)
                                                    {
                                                        parentNode.ChildNodes.Add(node);
                                                    }
                                                    else
                                                    {
                                                        tvChanges.Nodes.Add(node);
                                                    }
                                                }
                                                // Existing nodes are reused as parents, so URLs
                                                // sharing a prefix share their upper nodes.
                                                parentNode = node;
                                            }
                                            // After the walk, node is the leaf for the full URL.
                                            // Its tooltip gains the change type joined with a
                                            // space, e.g. ' Update' after one change and ' Update
                                            // Add' after a second.
                                            node.ToolTip = string.Join(" ", node.ToolTip, change.ChangeType.ToString());
                                        }
                                        else
                                        {
                                            // A URL already in the tree only gets the change type
                                            // appended to its tooltip.
                                            node.ToolTip = string.Join(" ", node.ToolTip, change.ChangeType.ToString());
                                        }



                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }

                    // The next pass starts after this page's last change; a page of exactly 1000
                    // entries keeps the loop going.
                    qry.ChangeTokenStart = data.LastChangeToken;
                }
                while (data.Count == 1000);
            }
        }

        /// <summary>
        /// Rebuilds the tree with the current menu selections under elevated privileges.
        /// </summary>
        public void btnRefresh_Click(object sender, EventArgs e)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                this.Populate();
            });
        }
    }
}
