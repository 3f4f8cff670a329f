/*
 * Registers the DependencySpiderJobDefinition timer job on the web application that activates this
 * feature and removes it on deactivation. Before a new job is created, any job with the same name
 * is deleted, so repeated activation leaves a single scheduled job. Deactivation also deletes the
 * "_now" one-time job queued by StartDependencySpiderStsAdmExtension. Trace lines mark the start
 * and end of each method.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Diagnostics;

namespace Weltevik.Wss3.DependencySpiderSolution
{
    internal class DependencySpiderJobFeatureReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            Trace.WriteLine(string.Format("{0}: FeatureActivated start", this.GetType().FullName));

            SPWebApplication webapplication = properties.Feature.Parent as SPWebApplication;

            // Jobs are matched by name only, using the static JobName.
            foreach (SPJobDefinition job in webapplication.JobDefinitions)
            {
                if (job.Name == DependencySpiderJobDefinition.JobName)
                    job.Delete();
            }

            DependencySpiderJobDefinition job_i = new DependencySpiderJobDefinition(webapplication);

            // A daily schedule runs the job once a day at some time inside the window, here from
            // midnight to 23:59.
            SPDailySchedule schedule = new SPDailySchedule();
            schedule.BeginHour = 0;
            schedule.BeginMinute = 0;
            schedule.BeginSecond = 0;
            schedule.EndHour = 23;
            schedule.EndMinute = 59;

            job_i.Schedule = schedule;
            // Update stores the job with its schedule in the farm configuration; without it
            // nothing is registered.
            job_i.Update();

            Trace.WriteLine(string.Format("{0}: FeatureActivated end", this.GetType().FullName));
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            Trace.WriteLine(string.Format("{0}: FeatureDeactivating start", this.GetType().FullName));

            SPWebApplication webapplication = properties.Feature.Parent as SPWebApplication;

            foreach (SPJobDefinition job in webapplication.JobDefinitions)
            {
                if (job.Name == DependencySpiderJobDefinition.JobName)
                    job.Delete();
                // This name matches the one-time job that the stsadm command creates by adding
                // "_now" to JobName.
                if (job.Name == DependencySpiderJobDefinition.JobName + "_now")
                    job.Delete();
            }

            Trace.WriteLine(string.Format("{0}: FeatureDeactivating end", this.GetType().FullName));
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
    }
}
