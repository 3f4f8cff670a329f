/*
 * Lists the Quick Deploy jobs whose source is the current site collection and lets group members
 * run or clear each one. UpdateData rebuilds the jrdata table on every call and binds it to
 * JobRepeater. It is run from CreateChildControls and again after each button action. Start_Click
 * and Clear_Click locate their job by the clicked row's ItemIndex in jrdata. They therefore depend
 * on EnsureChildControls having rebuilt the table in the same order the repeater rendered. Both
 * handlers refuse callers outside the "Quick Deploy Users" group and report errors through the
 * errormessage label.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.SharePoint.Publishing.Fields;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.Administration;
using Microsoft.SharePoint.Publishing.WebControls;
using System.Web.UI.WebControls;
using System.Data;

namespace Weltevik.Moss2007.QuickDeployEnhancements
{
    public class QuickDeployInitiate : LayoutsPageBase
    {

        /// <summary>
        /// Displays one repeater item per row of jrdata; its item templates host the Start and
        /// Clear buttons.
        /// </summary>
        protected Repeater JobRepeater;
        
        /// <summary>
        /// Specifies the rights that are required to use this page. This page requires EditListItems.
        /// </summary>
        protected override Microsoft.SharePoint.SPBasePermissions RightsRequired
        {
            get
            {
                return base.RightsRequired | SPBasePermissions.EditListItems;
            }

        }

        /// <summary>
        /// Reads every Quick Deploy job with elevated rights and keeps only those whose source site
        /// collection has the same ID as the current site. For each kept job it counts the Quick
        /// Deploy Items entries whose Title equals the job's GUID.
        /// </summary>
        private void UpdateData()
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                ContentDeploymentJobCollection _jobs = ContentDeploymentJob.GetAllQuickDeployJobs();
                jrdata = new DataTable();
                DataColumn _name = jrdata.Columns.Add("Name", typeof(String));
                DataColumn _isEnabled = jrdata.Columns.Add("IsEnabled", typeof(Boolean));
                DataColumn _lastRunTime = jrdata.Columns.Add("LastRunTime", typeof(DateTime));
                DataColumn _lastStatusMessage = jrdata.Columns.Add("LastRunStatusMessage", typeof(String));
                DataColumn _id = jrdata.Columns.Add("Id", typeof(Guid));
                DataColumn _nextRunTime = jrdata.Columns.Add("NextRunTime", typeof(DateTime));
                DataColumn _quickDeployItems = jrdata.Columns.Add("QuickDeployItems", typeof(Int32));
                DataColumn _lastStatus = jrdata.Columns.Add("LastStatus", typeof(String));
                foreach (ContentDeploymentJob cdj in _jobs)
                {
                    // The job's source site collection URL is rebuilt from the deployment path's
                    // server URI and its site collection path.
                    string spsite = SPUrlUtility.CombineUrl(cdj.Path.SourceServerUri.ToString(), cdj.Path.SourceSiteCollection);
                    var jobsite = new SPSite(spsite);
                    try
                    {
                        // Comparing by site ID means a job is shown only when its source resolves
                        // to this same site collection.
                        if (jobsite.ID.Equals(SPContext.Current.Site.ID))
                        {
                            DataRow jobrow = jrdata.NewRow();
                            jobrow[_name] = cdj.Name;
                            jobrow[_isEnabled] = cdj.IsEnabled;
                            jobrow[_lastRunTime] = cdj.LastRunTime;
                            jobrow[_lastStatusMessage] = cdj.LastStatusMessage;
                            jobrow[_id] = cdj.Id;
                            jobrow[_lastStatus] = cdj.LastStatus.ToString();
                            jobrow[_nextRunTime] = cdj.NextRunTime;
                            // Items are tied to a job by their Title holding the job GUID in
                            // lowercase text.
                            string jobid = cdj.Id.ToString().ToLower();
                            SPQuery qd_query = new Microsoft.SharePoint.SPQuery();
                            // With RowLimit at 999, the count shown never exceeds 999, even when
                            // more matching items exist.
                            qd_query.RowLimit = 999;
                            qd_query.Query =
                            @"<Where><Eq><FieldRef Name='Title'/><Value Type='Text'>" + jobid + @"</Value></Eq></Where>";

                            SPList qdjob = jobsite.RootWeb.Lists["Quick Deploy Items"];
                            jobrow[_quickDeployItems] = qdjob.GetItems(qd_query).Count;

                            jrdata.Rows.Add(jobrow);
                        }
                    }
                    finally
                    {
                        // Each SPSite opened for a job is disposed before the next job is checked.
                        if (jobsite != null)
                            jobsite.Dispose();
                    }
                }
            });

            // jrdata is filled inside the elevated delegate, so binding only happens after that
            // delegate has finished.
            JobRepeater.DataSource = jrdata;
            JobRepeater.DataBind();
        }
        /// <summary>
        /// Shared by UpdateData and both click handlers; a row's position here is taken to equal
        /// the repeater ItemIndex.
        /// </summary>
        private DataTable jrdata;

        protected Label errormessage;
        protected override void CreateChildControls()
        {
            // Clears any earlier error before the table is rebuilt for this request.
            errormessage.Text = null;
            UpdateData();

            base.CreateChildControls();
        }

        /// <summary>
        /// Handles the Load event of the page.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">A <see cref="T:System.EventArgs"/> that contains the event data.</param>
        protected void Page_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Returns null both when the group lookup throws and when no group is found, so callers
        /// check for null.
        /// </summary>
        private Microsoft.SharePoint.SPGroup GetQuickDeployUsersGroup()
        {
            SPGroup sPGroup = null;

            try
            {
                sPGroup = SPContext.Current.Site.RootWeb.Groups["Quick Deploy Users"];
            }
            catch
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    System.Diagnostics.EventLog.WriteEntry(this.GetType().FullName, "Unable to retrieve the Quick Deploy group", System.Diagnostics.EventLogEntryType.Warning);
                });
            }

           return sPGroup; 
        }

        protected void Start_Click(object sender, EventArgs e)
        {
            // Forces CreateChildControls, and therefore UpdateData, to run first, so jrdata is
            // filled before the row lookup below.
            this.EnsureChildControls();
 
           SPGroup sPGroup = GetQuickDeployUsersGroup();
 
           if (sPGroup == null || sPGroup.ContainsCurrentUser == false)
           {
               errormessage.Text = "You are not part of the Quick Deploy Users group. Please ask your Site Administrator to make you member of this group.";
           } else {
                Button startButton = sender as Button;
                if (startButton != null)
                {
                    // Only a button whose direct parent is a RepeaterItem is handled; any other
                    // sender does nothing.
                    RepeaterItem repeat = startButton.Parent as RepeaterItem;
                    if (repeat != null)
                    {
                        try
                        {
                            // The job is found by position. If the set of jobs changed between
                            // rendering and the click, this index can select a different job.
                            DataRow row = jrdata.Rows[repeat.ItemIndex];
                            Guid jobguid = (Guid)row["Id"];
                            var requestContext = HttpContext.Current.Items["HttpHandlerSPRequestContext"]; //ugly workaround for an apparent bug in SharePoint that fails when the request context is present in the HttpContext
                            // The web application's digest setting is captured so the finally
                            // block can restore it after the run.
                            bool digestEnabled = SPContext.Current.Site.WebApplication.FormDigestSettings.Enabled;
                            try
                            {
                                SPSecurity.RunWithElevatedPrivileges(delegate()
                                {
                                    HttpContext.Current.Items["HttpHandlerSPRequestContext"] = null;
                                    // This request is marked as digest-validated, and digest
                                    // checking is switched off for the run.
                                    HttpContext.Current.Items["FormDigestValidated"] = true;
                                    SPContext.Current.Site.WebApplication.FormDigestSettings.Enabled = false; //same here..
                                    var job = ContentDeploymentJob.GetInstance(jobguid);
                                    job.Run(true);
                                });
                            }
                            finally
                            {
                                // Both changed values are restored even when GetInstance or Run
                                // throws.
                                HttpContext.Current.Items["HttpHandlerSPRequestContext"] = requestContext;
                                SPContext.Current.Site.WebApplication.FormDigestSettings.Enabled = digestEnabled;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only the exception message is shown; unlike Clear_Click, nothing is
                            // logged.
                            errormessage.Text = "An error occured:" + ex.Message;
                        }
                        // Refreshes the table so the last run time and status show the run just
                        // started.
                        UpdateData();
                    }
                }
        }
    }

        protected void Clear_Click(object sender, EventArgs e)
        {
            this.EnsureChildControls();

            SPGroup sPGroup = GetQuickDeployUsersGroup();
            
            if (sPGroup == null || sPGroup.ContainsCurrentUser == false)
            {
                errormessage.Text = "You are not part of the Quick Deploy Users group. Please ask your Site Administrator to make you member of this group.";
            } else {
                Button clearButton = sender as Button;
                if (clearButton != null)
                {
                    RepeaterItem repitm = clearButton.Parent as RepeaterItem;
                    if (repitm != null)
                    {
                        try
                        {
                            SPSecurity.RunWithElevatedPrivileges(delegate()
                            {
                                // Finds the row by the clicked item's index in the same way as
                                // Start_Click, so the same ordering rule applies.
                                DataRow row = jrdata.Rows[repitm.ItemIndex];
                                Guid jobguid = (Guid)row["Id"];
                                ContentDeploymentJob job = ContentDeploymentJob.GetInstance(jobguid);
                                String sourceSite = SPUrlUtility.CombineUrl(job.Path.SourceServerUri.ToString(), job.Path.SourceSiteCollection);
                                using (SPSite site = new SPSite(sourceSite))
                                {
                                    SPList qdjobitems = site.RootWeb.Lists["Quick Deploy Items"];
                                    //This will be a batch job for all items at once..
                                    StringBuilder batchtext = new StringBuilder();
                                    // Builds one SharePoint batch with a Delete method for each
                                    // matching item, so all of them are removed in a single
                                    // ProcessBatchData call.
                                    batchtext.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Batch>");
                                    String batchline =
                                        "<Method><SetList Scope=\"Request\">" + qdjobitems.ID + "</SetList><SetVar Name=\"ID\">{0}</SetVar><SetVar Name=\"Cmd\">Delete</SetVar></Method>";
                                    // Walks every item in the list and keeps those whose Title
                                    // matches the job GUID, ignoring case. If none match, the
                                    // batch is empty.
                                    foreach (SPListItem qdjobitem in qdjobitems.Items)
                                    {
                                        string titleoflisteditem = qdjobitem.Title.ToLower();
                                        if (titleoflisteditem.Equals(job.Id.ToString().ToLower(), StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            batchtext.Append(string.Format(batchline, qdjobitem.ID.ToString()));
                                        }
                                    }
                                    batchtext.Append("</Batch>");
                                    // The try/finally makes sure unsafe updates are switched off
                                    // again even when the batch fails.
                                    site.RootWeb.AllowUnsafeUpdates = true;
                                    try
                                    {
                                        site.RootWeb.ProcessBatchData(batchtext.ToString());
                                    }
                                    finally
                                    {
                                        site.RootWeb.AllowUnsafeUpdates = false;
                                    }
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            errormessage.Text = "An error occured:" + ex.Message;
                            // The full exception is logged as a warning under elevated rights, in
                            // addition to the message shown on the page.
                            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
                            {
                                System.Diagnostics.EventLog.WriteEntry(this.GetType().FullName, "Error occurred deleting Quick Deploy Objects\r\n" + ex.ToString(), System.Diagnostics.EventLogEntryType.Warning);
                            });
                        }
                        // Rebuilds the table so the item count reflects the deletions.
                        UpdateData();
                    }
                }
            }
        }
    }
}
