// Stand-in for Central Administration's Edit Timer Job page (/_admin/JobEdit.aspx?JobId=...): the job's title and last run, OK and Delete.
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint.ApplicationPages
{
    public class JobEditPage : LayoutsPageBase
    {
        protected Label LabelJobTitle;
        protected Label LabelLastRunTime;
        protected Button BtnEditJob;
        protected Button BtnDeleteJob;

        protected SPJobDefinition CurrentJob
        {
            get
            {
                Guid id = new Guid(Request.QueryString["JobId"]);
                foreach (SPWebApplication webApp in SPWebService.ContentService.WebApplications)
                    if (webApp.JobDefinitions[id] != null)
                        return webApp.JobDefinitions[id];
                return null;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            LabelJobTitle.Text = CurrentJob.Title;
            LabelLastRunTime.Text = CurrentJob.LastRunTime == DateTime.MinValue ? "Never" : CurrentJob.LastRunTime.ToString();
        }

        protected void BtnEditJob_Click(object sender, EventArgs e)
        {
            CurrentJob.Update();
        }

        protected void BtnDeleteJob_Click(object sender, EventArgs e)
        {
            CurrentJob.Delete();
        }
    }
}
