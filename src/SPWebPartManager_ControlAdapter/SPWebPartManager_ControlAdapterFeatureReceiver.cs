using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
namespace SPWebPartManager_ControlAdapter
{
	/// <summary>
	/// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
	/// </summary>
	/// <remarks>
	/// The GUID attached to this class may be used during packaging and should not be modified.
	/// </remarks>

	[Guid("45146766-fcc3-445c-986e-b5efb89b57a3")]
	internal class SPWebPartManager_ControlAdapterFeatureReceiver : SPFeatureReceiver
	{
		public override void FeatureActivated(SPFeatureReceiverProperties properties)
		{
			// Only a web-application-scoped feature has an SPWebApplication parent, so any other
			// scope returns without scheduling anything.
			SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
			if (webApp == null)
				return;
			// Activation and deactivation build the job under the same JobName, and Installing
			// tells it which way to run.
			SPWebPartManager_ControlAdapterJobDefinition job = new SPWebPartManager_ControlAdapterJobDefinition(SPWebPartManager_ControlAdapterJobDefinition.JobName, webApp);
			job.Installing = true;
			// A one-time schedule at the current time has the job run once, as soon as the timer
			// picks it up.
			job.Schedule = new SPOneTimeSchedule(DateTime.Now);
			job.Update();
		}
		
		public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
		{
			SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
			if (webApp == null)
				return;
			SPWebPartManager_ControlAdapterJobDefinition job = new SPWebPartManager_ControlAdapterJobDefinition(SPWebPartManager_ControlAdapterJobDefinition.JobName, webApp);
			job.Installing = false;
			job.Schedule = new SPOneTimeSchedule(DateTime.Now);
			job.Update();
		}


		public override void FeatureInstalled(SPFeatureReceiverProperties properties)
		{
		}


		public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
		{
		}
	}
}
