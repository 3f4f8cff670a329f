using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuickDeployEnhancements
{
    /// <summary>
    /// This class is the code-behind for the layouts page which
    /// will initiate the QuickDeploy job.
    /// </summary>
    public class QuickDeployInitiate : LayoutsPageBase
    {
        protected Repeater JobRepeater;
        protected Label errormessage;
        private DataTable jrdata;

        /// <summary>
        /// Updates the output table with the quick deploy jobs of the current site collection
        /// </summary>
        private void UpdateData()
        {
            // All quick deploy jobs are returned, but only those whose source site collection is
            // the current one get a row.
            var quickDeployJobs = ContentDeploymentJob.GetAllQuickDeployJobs();
            
            // build the container of data
            jrdata = new DataTable();
            // Start_Click and Clear_Click read the Id column by name, so it must keep that name
            // and the Guid type.
            DataColumn Name = jrdata.Columns.Add("Name", typeof(string));
            DataColumn IsEnabled = jrdata.Columns.Add("IsEnabled", typeof(bool));
            DataColumn LastRunTime = jrdata.Columns.Add("LastRunTime", typeof(DateTime));
            DataColumn LastRunStatusMessage = jrdata.Columns.Add("LastRunStatusMessage", typeof(string));
            DataColumn Id = jrdata.Columns.Add("Id", typeof(Guid));
            DataColumn NextRunTime = jrdata.Columns.Add("NextRunTime", typeof(DateTime));
            DataColumn QuickDeployItems = jrdata.Columns.Add("QuickDeployItems", typeof(int));
            DataColumn LastStatus = jrdata.Columns.Add("LastStatus", typeof(string));

            foreach (var job in quickDeployJobs)
            {
                var url = SPUrlUtility.CombineUrl(job.Path.SourceServerUri.ToString(), job.Path.SourceSiteCollection);
                // A site collection is opened for each job, only to compare its ID with the
                // current site and to count its items. It is disposed after each job.
                using (var siteCollection = new SPSite(url))
                {
                    if (siteCollection.ID.Equals(SPContext.Current.Site.ID))
                    {
                        DataRow dr = jrdata.NewRow();
                        dr[Name] = job.Name;
                        dr[IsEnabled] = job.IsEnabled;
                        dr[LastRunTime] = job.LastRunTime;
                        dr[LastRunStatusMessage] = job.LastStatusMessage;
                        dr[Id] = job.Id;
                        dr[LastStatus] = job.LastStatus.ToString();
                        dr[NextRunTime] = job.NextRunTime;

                        // Entries in the Quick Deploy Items list belong to a job when their Title
                        // equals the job id in lower case.
                        string id = job.Id.ToString().ToLower();
                        SPQuery query = new SPQuery();
                        // The row limit caps the count, so a job with more than 999 items still
                        // shows 999.
                        query.RowLimit = 999;
                        query.Query = "<Where><Eq><FieldRef Name='Title'/><Value Type='Text'>" + id + "</Value></Eq></Where>";
                        // The list indexer throws when the root web has no list with that title,
                        // and nothing here catches it.
                        var list = siteCollection.RootWeb.Lists["Quick Deploy Items"];
                        dr[QuickDeployItems] = list.GetItems(query).Count;

                        jrdata.Rows.Add(dr);
                    }
                }
            }

            JobRepeater.DataSource = jrdata;
            JobRepeater.DataBind();
        }

        /// <summary>
        /// The display gets reset... we need to re-bind the data
        /// </summary>
        protected override void CreateChildControls()
        {
            // reset errors
            errormessage.Text = null;

            // load the data one time
            UpdateData();
            base.CreateChildControls();
        }

        protected void Page_Load(object sender, EventArgs e) { }

        protected void Start_Click(object sender, System.EventArgs e)
        {
            // EnsureChildControls fills jrdata on this postback. The repeater item index is used
            // as the row index, so rows must come in the same order as when the page was rendered.
            this.EnsureChildControls();
            Button button = sender as Button;

            // find the item where the button was clicked
            if (null != button)
            {
                RepeaterItem repeaterItem = button.Parent as RepeaterItem;
                if (null != repeaterItem)
                {
                    try
                    {
                        DataRow drow = jrdata.Rows[repeaterItem.ItemIndex];
                        Guid jobid = (Guid)drow["Id"];

                        // The request context item and the digest setting are saved so the finally
                        // block can restore them even when Run throws.
                        object oldctx = System.Web.HttpContext.Current.Items["HttpHandlerSPRequestContext"];
                        bool digestEnabled = SPContext.Current.Site.WebApplication.FormDigestSettings.Enabled;
                        try
                        {
                            // The job runs with the request's SharePoint context item cleared and
                            // form digest checking switched off for the web application.
                            System.Web.HttpContext.Current.Items["HttpHandlerSPRequestContext"] = null;
                            System.Web.HttpContext.Current.Items["FormDigestValidated"] = true;
                            SPContext.Current.Site.WebApplication.FormDigestSettings.Enabled = false;

                            var job = ContentDeploymentJob.GetInstance(jobid);
                            job.Run(true);
                        }
                        finally
                        {
                            System.Web.HttpContext.Current.Items["HttpHandlerSPRequestContext"] = oldctx;
                            SPContext.Current.Site.WebApplication.FormDigestSettings.Enabled = digestEnabled;
                        }

                       
                    }
                    catch (Exception ex)
                    {
                        // The error is shown on the page rather than thrown, and the table is
                        // rebound either way.
                        errormessage.Text = "An error occured:" + ex.Message;
                    }
                    UpdateData();
                }
            }
        }

        protected void Clear_Click(object sender, System.EventArgs e)
        {
            this.EnsureChildControls();
            Button button = sender as Button;

            // find the item where the button was clicked
            if (null != button)
            {
                RepeaterItem repeaterItem = button.Parent as RepeaterItem;
                if (null != repeaterItem)
                {
                    try
                    {
                        DataRow drow = jrdata.Rows[repeaterItem.ItemIndex];
                        Guid jobid = (Guid)drow["Id"];
                        var job = ContentDeploymentJob.GetInstance(jobid);
                        var url = SPUrlUtility.CombineUrl(job.Path.SourceServerUri.ToString(), job.Path.SourceSiteCollection);
                        using (var siteCollection = new SPSite(url))
                        {

                            var list = siteCollection.RootWeb.Lists["Quick Deploy Items"];
                            var batch = new System.Text.StringBuilder();

                            batch.Append(@"<?xml version=""1.0"" encoding=""UTF-8""?><Batch>");
                            // Each Method deletes one list item by its ID. All deletions go to
                            // ProcessBatchData in a single call.
                            var batchFormat = "<Method><SetList Scope=\"Request\">" + list.ID + "</SetList><SetVar Name=\"ID\">{0}</SetVar><SetVar Name=\"Cmd\">Delete</SetVar></Method>";
                            // Every item in the list is read, and its Title is compared with the
                            // job id, ignoring case.
                            foreach (SPListItem item in list.Items)
                            {
                                string title = item.Title.ToLower();
                                if (title.Equals(job.Id.ToString().ToLower(), StringComparison.InvariantCultureIgnoreCase))
                                {
                                    batch.Append(string.Format(batchFormat, item.ID.ToString()));
                                }
                            }
                            batch.Append(@"</Batch>");
                            // When no item matches, an empty Batch is sent.
                            siteCollection.RootWeb.ProcessBatchData(batch.ToString()); 
                        }
                    }
                    catch (Exception ex)
                    {
                        errormessage.Text = "An error occured:" + ex.Message;
                    }
                    UpdateData();
                }
            }
        }
    }
}
