/*
 * Code-behind for an application page that runs the dead link check on demand and links to the
 * list where broken links are recorded. On a button click it looks up the registered job
 * definition in the current web application by name. It runs that job synchronously inside a
 * long-operation wait screen, then redirects back to the same page.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace DeadLinkChecker
{
    public class CheckForDeadLinks : LayoutsPageBase
    {
        /// <summary>
        /// Must equal the name the job feature receiver registers, or the click finds no job and
        /// does nothing.
        /// </summary>
        private const string DEADLINKCHECKER_JOB_NAME = "DeadLinkChecker";

        /// <summary>
        /// Bound from the page markup; CreateChildControls points it at the list's default view.
        /// </summary>
        protected System.Web.UI.WebControls.HyperLink hlBrokenLinks;

        protected void btnCheck_OnClick(object sender, EventArgs e)
        {
            DeadLinkCheckerJobDefinition job = null;
            // When several definitions share the name, the last one enumerated is used.
            foreach (Microsoft.SharePoint.Administration.SPJobDefinition definition in SPContext.Current.Site.WebApplication.JobDefinitions)
            {
                if (definition.Name == DEADLINKCHECKER_JOB_NAME)
                {
                    job = (DeadLinkCheckerJobDefinition)definition;
                }
            }

            if (job != null)
            {               
                // The finally block redirects back to this URL even when Execute throws.
                SPLongOperation longOperation = new SPLongOperation(this.Page);

                try
                {
                    longOperation.Begin();
                    job.Execute(Site.ContentDatabase.Id);
                }
                finally
                {
                    longOperation.End(this.Page.Request.Url.ToString(), SPRedirectFlags.Default, this.Context, null);
                }
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void CreateChildControls()
        {
            // Trimming the trailing slash keeps a root web "/" from producing
            // "//Lists/BrokenLinks".
            SPList bllist = SPContext.Current.Site.RootWeb.GetList(SPContext.Current.Site.RootWeb.ServerRelativeUrl.TrimEnd('/') + "/Lists/BrokenLinks");
            hlBrokenLinks.NavigateUrl = bllist.DefaultViewUrl;

            base.CreateChildControls();
        }
    }
}
