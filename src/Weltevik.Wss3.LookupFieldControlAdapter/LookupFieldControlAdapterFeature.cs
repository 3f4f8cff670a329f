/*
 * When the feature is activated or deactivated on a web application, this receiver saves a timer
 * job scheduled to run once, now. The job's Installing flag tells it whether to write or remove
 * the adapter's .browser file. If the parent is not an SPWebApplication, both handlers return
 * without creating a job.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Weltevik.Wss3.LookupFieldControlAdapter {
	internal class LookupFieldControlAdapterFeature : SPFeatureReceiver {
		public override void FeatureActivated(SPFeatureReceiverProperties properties) {
			SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
				if(webApp == null)
					return;
				// Both handlers build the job under the same JobName and differ only in the
				// Installing value.
				LookupFieldControlAdapterJobDefinition job = new LookupFieldControlAdapterJobDefinition(LookupFieldControlAdapterJobDefinition.JobName, webApp);
				job.Installing = true;
				job.Schedule = new SPOneTimeSchedule(DateTime.Now);
				job.Update();
		}

		public override void FeatureDeactivating(SPFeatureReceiverProperties properties) {
			SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
				if(webApp == null)
					return;
				LookupFieldControlAdapterJobDefinition job = new LookupFieldControlAdapterJobDefinition(LookupFieldControlAdapterJobDefinition.JobName, webApp);
				job.Installing = false;
				job.Schedule = new SPOneTimeSchedule(DateTime.Now);
				job.Update();
		}

		/// <summary>
		/// Installing and uninstalling do nothing; all file work is driven by activation and
		/// deactivation.
		/// </summary>
		public override void FeatureInstalled(SPFeatureReceiverProperties properties) {
		}

		public override void FeatureUninstalling(SPFeatureReceiverProperties properties) {
		}

	}
}
