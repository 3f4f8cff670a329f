/*
 * Feature receiver that only acts when the feature's parent is a web application. Activation and
 * deactivation both delete any job with DateTimeControlAdapterJobDefinition.JobName and then
 * schedule a fresh one-time run of that job. Activation sets Installing to true and deactivation
 * sets it to false, which tells the job whether to write or remove the .browser file.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;

namespace Weltevik.Wss3.DateFormatModifySolution
{
    /// <summary>
    /// Feature Receiver for the DateTimeControl Adapter
    /// </summary>
    class DateTimeControlAdapterFeature : SPFeatureReceiver
    {

        /// <summary>
        /// Handles the Deploy
        /// </summary>
        /// <param name="properties"></param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
            // The method does nothing for any other scope, such as a site or a farm.
            if (webApp == null)
                return;

            // Removing a job of the same name first means at most one pending copy remains after
            // Update.
            foreach (SPJobDefinition job in webApp.JobDefinitions)
            {
                if (job.Name == DateTimeControlAdapterJobDefinition.JobName)
                    job.Delete();
            }

            DateTimeControlAdapterJobDefinition newJob = new DateTimeControlAdapterJobDefinition(DateTimeControlAdapterJobDefinition.JobName, webApp);
            newJob.Installing = true;
            // A one-time schedule set to the current time makes the timer service run the job
            // once, as soon as it picks the job up.
            newJob.Schedule = new SPOneTimeSchedule(DateTime.Now);
            newJob.Update();
        }
        /// <summary>
        /// Handles the Retract
        /// </summary>
        /// <param name="properties"></param>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
            if (webApp == null)
                return;

            foreach (SPJobDefinition job in webApp.JobDefinitions)
            {
                if (job.Name == DateTimeControlAdapterJobDefinition.JobName)
                    job.Delete();
            }

            DateTimeControlAdapterJobDefinition newJob = new DateTimeControlAdapterJobDefinition(DateTimeControlAdapterJobDefinition.JobName, webApp);
            // False makes Execute delete the .browser file instead of writing it.
            newJob.Installing = false;
            newJob.Schedule = new SPOneTimeSchedule(DateTime.Now);
            newJob.Update();
        }

        /// <summary>
        /// These bodies are empty, so installing or uninstalling the feature changes nothing on
        /// disk. Only activation and deactivation schedule the job.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
