using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
namespace Weltevik.Moss2007.SeoSlugsSolution
{
	/// <summary>
	/// Work is deferred to a one-time timer job per web application; Installing chooses copying or
	/// removing the browser configuration file.
	/// </summary>
	class SeoSlugsCreatePageControlAdapterFeatureReceiver : SPFeatureReceiver
	{
		public override void FeatureActivated(SPFeatureReceiverProperties properties)
		{
			// Parent is a web application only when the feature is web-application scoped; any
			// other scope does nothing.
			SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
			if (webApp != null)
			{
				//check, if there's already a scheduled job, delete it
				SeoSlugsCreatePageAdapterJobDefinition job = (SeoSlugsCreatePageAdapterJobDefinition)webApp.JobDefinitions[SeoSlugsCreatePageAdapterJobDefinition.JobId];
				if (job != null)
				{
					// Removing the earlier job first stops a still-pending run from an opposite
					// activation or deactivation from also running.
					job.Delete();
				}
				//create the new job with associated webApp
				job = new SeoSlugsCreatePageAdapterJobDefinition(SeoSlugsCreatePageAdapterJobDefinition.JobName, webApp);
				job.Installing = true;
				//make it a one-time-job to copy the browser configuration file
				job.Schedule = new SPOneTimeSchedule(DateTime.Now);
				//save the job
				job.Update();
			}

		}

		public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
		{
			SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
			if (webApp != null)
			{
				//check, if there's already a scheduled job, delete it
				SeoSlugsCreatePageAdapterJobDefinition job = (SeoSlugsCreatePageAdapterJobDefinition)webApp.JobDefinitions[SeoSlugsCreatePageAdapterJobDefinition.JobId];
				if (job != null)
				{
					job.Delete();
				}
				//create the new job with associated webApp
				job = new SeoSlugsCreatePageAdapterJobDefinition(SeoSlugsCreatePageAdapterJobDefinition.JobName, webApp);
				// False makes the job remove the file that activation copied.
				job.Installing = false;
				//make it a one-time-job to remove the browser configuration file
				job.Schedule = new SPOneTimeSchedule(DateTime.Now);
				//save the job
				job.Update();
			}
		}

		public override void FeatureInstalled(SPFeatureReceiverProperties properties)
		{
		}

		public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
		{
		}
	}
}
