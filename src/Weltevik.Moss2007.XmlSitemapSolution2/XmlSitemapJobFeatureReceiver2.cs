/*
 * Registers the sitemap timer job on a web application when the feature is activated and removes
 * it on deactivation. Activation replaces any job with the same name and gives the new one a daily
 * schedule. Deactivation also deletes the "_now" job created by the stsadm command.
 */
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Weltevik.Moss2007.XmlSitemapSolution2
{
    class XmlSitemapJobFeatureReceiver2 : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("{0}: FeatureActivated start", GetType().FullName));

            // The job is registered on the feature's parent, taken as a web application.
            SPWebApplication webApplication = properties.Feature.Parent as SPWebApplication;

            // Deleting the old job first keeps reactivation from leaving two daily jobs.
            foreach (SPJobDefinition job in webApplication.JobDefinitions)
            {
                if (job.Name == XmlSitemapJobDefinition2.JobName)
                    job.Delete();
            }

            XmlSitemapJobDefinition2 xmlSitemapjob = new XmlSitemapJobDefinition2(webApplication);

            // The timer service starts the job once a day, at some point between midnight and
            // 06:00.
            SPDailySchedule schedule = new SPDailySchedule();
            schedule.BeginHour = 0;
            schedule.BeginMinute = 0;
            schedule.EndHour = 6;
            schedule.EndMinute = 0;


            xmlSitemapjob.Schedule = schedule;

            // Update saves the job and its schedule to the configuration database, which is what
            // makes the timer service run it.
            xmlSitemapjob.Update();

            System.Diagnostics.Trace.WriteLine(string.Format("{0}: FeatureActivated end", GetType().FullName));
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("{0}: FeatureDeactivating start", GetType().FullName));

            SPWebApplication webApplication = properties.Feature.Parent as SPWebApplication;

            // Both the daily job and any pending on-demand copy are removed, so no sitemap run
            // happens after deactivation.
            foreach (SPJobDefinition job in webApplication.JobDefinitions)
            {
                if (job.Name == XmlSitemapJobDefinition2.JobName)
                    job.Delete();
                if (job.Name == XmlSitemapJobDefinition2.JobName + "_now")
                    job.Delete();
            }

            System.Diagnostics.Trace.WriteLine(string.Format("{0}: FeatureDeactivating end", GetType().FullName));
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
