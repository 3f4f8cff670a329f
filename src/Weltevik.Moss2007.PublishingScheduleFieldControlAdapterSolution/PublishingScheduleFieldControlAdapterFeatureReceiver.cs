/*
 * Reacts to activation and deactivation on a web application by replacing its timer job, found by
 * the fixed JobId, with a fresh one-time job whose Installing flag tells Execute whether to add or
 * remove the browser file. The install and uninstall hooks do nothing.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Weltevik.Moss2007.PublishingScheduleFieldControlAdapterSolution
{
    class PublishingScheduleFieldControlAdapterFeatureReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Only a feature scoped to a web application has one as Parent; for any other parent
            // nothing happens.
            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
            if (webApp != null)
            {
                PublishingScheduleFieldControlAdapterJobDefinition job = (PublishingScheduleFieldControlAdapterJobDefinition)webApp.JobDefinitions[PublishingScheduleFieldControlAdapterJobDefinition.JobId];
                if (job != null)
                {
                    // Every job instance gets the same fixed Id from Init, so the old job is
                    // removed before a new one with that Id is saved.
                    job.Delete();
                }
                job = new PublishingScheduleFieldControlAdapterJobDefinition(PublishingScheduleFieldControlAdapterJobDefinition.JobName, webApp);
                job.Installing = true;
                // A one-time schedule at the current time runs the job once when the timer service
                // picks it up; Update saves the job together with its Installing flag.
                job.Schedule = new SPOneTimeSchedule(DateTime.Now);
                job.Update();
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
            if (webApp != null)
            {
                PublishingScheduleFieldControlAdapterJobDefinition job = (PublishingScheduleFieldControlAdapterJobDefinition)webApp.JobDefinitions[PublishingScheduleFieldControlAdapterJobDefinition.JobId];
                if (job != null)
                {
                    job.Delete();
                }
                job = new PublishingScheduleFieldControlAdapterJobDefinition(PublishingScheduleFieldControlAdapterJobDefinition.JobName, webApp);
                // Same steps as activation, but false makes Execute delete the browser file
                // instead of writing it.
                job.Installing = false;
                job.Schedule = new SPOneTimeSchedule(DateTime.Now);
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
