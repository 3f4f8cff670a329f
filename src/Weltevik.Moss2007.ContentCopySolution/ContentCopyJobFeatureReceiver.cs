/*
 * Registers and removes the timer job that drives the content copy, for a feature scoped to a web
 * application. Activation deletes any job named ContentCopy and creates a fresh one, and
 * deactivation deletes it. Installing or uninstalling throws.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;

namespace Weltevik.Moss2007.ContentCopySolution
{
	class ContentCopyJobFeatureReceiver : SPFeatureReceiver
	{
		
		/// <summary>
		/// This must match the name the administration page searches for, or its button will not
		/// find the job.
		/// </summary>
		private const string CONTENTCOPY_JOB_NAME = "ContentCopy";

		//
		//Called when activating the feature.
		//
		//
		//Creates the scheduled job
		//
		public override void FeatureActivated(SPFeatureReceiverProperties properties)
		{
			SPWebApplication webApplication = properties.Feature.Parent as SPWebApplication;
			
			//Remove any existing job
			foreach (SPJobDefinition job in webApplication.JobDefinitions)
			{
				if (job.Name == CONTENTCOPY_JOB_NAME) job.Delete();
			}

			ContentCopyJobDefinition curJob = new ContentCopyJobDefinition(CONTENTCOPY_JOB_NAME, webApplication);
			// Runs every five minutes; a start window covering seconds 0 to 59 lets the timer
			// service begin each run at any second within its minute.
			SPMinuteSchedule schedule = new SPMinuteSchedule();
			schedule.BeginSecond = 0;
			schedule.EndSecond = 59;
			schedule.Interval = 5;
			curJob.Schedule = schedule;
			// Update stores the new definition with its schedule; the job is not scheduled before
			// this call.
			curJob.Update();
		}

		//
		//Called when deactivating the feature
		//
		//
		//Deletes the scheduled job
		//
		public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
		{
			SPWebApplication webApplication = properties.Feature.Parent as SPWebApplication;

			//Remove any existing job
			foreach (SPJobDefinition job in webApplication.JobDefinitions)
			{
				if (job.Name == CONTENTCOPY_JOB_NAME) job.Delete();
			}
		}

		
		public override void FeatureInstalled(SPFeatureReceiverProperties properties)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		
		public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
		{
			throw new Exception("The method or operation is not implemented.");
		}
	}
}
