/*
 * Backs an administration page that runs the content copy job on demand and links to the list that
 * configures it. The button handler finds the job by name in the current web application and runs
 * its Execute synchronously behind a long-operation wait page. Afterwards it redirects back to
 * this page. CreateChildControls points the hyperlink at the root web's ContentCopy list before
 * the base builds the controls.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Weltevik.Moss2007.ContentCopySolution
{
	public class ContentCopy : LayoutsPageBase
	{
		private const string CONTENTCOPY_JOB_NAME = "ContentCopy";

		protected System.Web.UI.WebControls.HyperLink hlBrokenLinks;

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
		}

		protected void btnCheck_OnClick(object sender, EventArgs e)
		{
			//Get a reference to the job
			ContentCopyJobDefinition job = null;
			// If several definitions share the name, the last one found is used; if none casts to
			// the job type, the click does nothing.
			foreach (SPJobDefinition curJob in SPContext.Current.Site.WebApplication.JobDefinitions)
			{
				if (curJob.Name == CONTENTCOPY_JOB_NAME)
				{
					job = curJob as ContentCopyJobDefinition;
				}
			}

			//Execute the job
			if (job != null)
			{
				using (SPLongOperation operation = new SPLongOperation(this.Page))
				{
					operation.Begin();
					try
					{
						// Execute runs on the request thread, so the wait page stays up until
						// every site collection in the web application has been processed.
						job.Execute(this.Site.ContentDatabase.Id);
					}
					finally
					{
						operation.End(this.Request.Url.ToString(), SPRedirectFlags.UseSource, this.Context, null);
					}
				}
			}

		}

		protected override void CreateChildControls()
		{
			// If the list lookup fails, the error is ignored and the link keeps its declared URL.
			try
			{
				SPList list = SPContext.Current.Site.RootWeb.GetList(SPContext.Current.Site.RootWeb.ServerRelativeUrl.TrimEnd('/') + "/Lists/ContentCopy");
				hlBrokenLinks.NavigateUrl = list.DefaultViewUrl;
			}
			catch (Exception e)
			{ }

			base.CreateChildControls();
		}
	}
}
