/*
 * Registers the crawl job on the web application when the feature activates and removes it when
 * the feature deactivates. Any existing job with the same name is deleted first, so activating
 * again leaves a single definition. The new job is scheduled to run every five minutes before
 * Update persists it.
 */
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;

namespace DeadLinkChecker
{
    public class DeadLinkCheckerJobFeatureReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Lookup key for the job; must equal the name the application page searches for.
        /// </summary>
        private const string DEADLINKCHECKER_JOB_NAME = "DeadLinkChecker";

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApplication = properties.Feature.Parent as SPWebApplication;

            //Find the job if it already exists and delete it.
            foreach (SPJobDefinition job in webApplication.JobDefinitions)
            {
                if (job.Name == DEADLINKCHECKER_JOB_NAME)
                    job.Delete();
            }

            DeadLinkCheckerJobDefinition deadlinkCheckerJob = new DeadLinkCheckerJobDefinition(DEADLINKCHECKER_JOB_NAME, webApplication);

            // Interval 5 runs the job every five minutes, and the 0–59 second window lets the
            // timer start it at any second of the minute.
            SPMinuteSchedule schedule = new SPMinuteSchedule();
            schedule.BeginSecond = 0;
            schedule.EndSecond = 59;
            schedule.Interval = 5;
            deadlinkCheckerJob.Schedule = schedule;
                        
            // Update persists the definition and its schedule in the farm configuration.
            deadlinkCheckerJob.Update();
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApplication = properties.Feature.Parent as SPWebApplication;

            // Deletes every job with the name, so no scheduled run remains after deactivation.
            foreach (SPJobDefinition job in webApplication.JobDefinitions)
            {
                if (job.Name == DEADLINKCHECKER_JOB_NAME)
                    job.Delete();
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
