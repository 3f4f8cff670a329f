/*
 * Feature receiver for web application scope that installs and removes the job edit page adapter.
 * Activation adds a web.config change that sets the trust level to Full, applies it, and schedules
 * a one-time JobEditControlAdapterJobDefinition with Installing true. Deactivation removes every
 * web.config change owned by this receiver, applies again, and schedules the same job with
 * Installing false. Both paths first delete any job with that name, so only the new one remains.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Backup;

namespace Weltevik.Moss2007.TimerJobServerSelectorSolution
{
    class TimerJobServerSelectorFeature : SPFeatureReceiver
    {
        const string TRUSTNODE = "trust";
        const string FULLVALUE = "Full";

        /// <summary>
        /// Pushes the web application's pending web.config modifications out through its web
        /// service. An UnauthorizedAccessException is traced with a hint and rethrown, which fails
        /// the feature event.
        /// </summary>
        private void ApplyWebConfigModificationsToFarm(SPWebApplication webApp)
        {
            try
            {
                SPWebService.ContentService.WebApplications[webApp.Id].WebService.ApplyWebConfigModifications();
            }
            catch (UnauthorizedAccessException ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("{2}: Exception occured running the FeatureReceiver when ApplyWebConfigModifications was called.{0}If you give WSS_WPG user account full permission to the config folder the error will disappear!{0}{1}", Environment.NewLine, ex.ToString(), GetType().FullName));
                throw;
            }
        }

        /// <summary>
        /// The assembly-qualified type name is used as the modification owner, so deactivation
        /// removes only the entries this receiver added.
        /// </summary>
        private string Owner
        {
            get { return GetType().FullName + ", " + GetType().Assembly.FullName; }
        }

        private SPWebConfigModification AddTrustLevelFull_modification
        {
            get
            {
                // EnsureAttribute sets level="Full" on the configuration/system.web/trust element.
                SPWebConfigModification mod = new SPWebConfigModification("level", "configuration/system.web/trust");
                mod.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute;
                mod.Value = FULLVALUE;
                mod.Owner = Owner;
                return mod;
            }
        }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
            if (webApp == null) return;

            SPWebService.ContentService.WebApplications[webApp.Id].WebConfigModifications.Add(AddTrustLevelFull_modification);
            // Update persists the added modification before it is applied.
            SPWebService.ContentService.WebApplications[webApp.Id].Update();
            ApplyWebConfigModificationsToFarm(webApp);

            // remove any existing JobEditControlAdapterJobs
            foreach (SPJobDefinition job in webApp.JobDefinitions)
            {
                if (job.Name == JobEditControlAdapterJobDefinition.JobName)
                    job.Delete();
            }

            JobEditControlAdapterJobDefinition jCopyAssemblies = new JobEditControlAdapterJobDefinition(JobEditControlAdapterJobDefinition.JobName, webApp);
            jCopyAssemblies.Installing = true;
            // A one-time schedule at the current time makes the job run once on the next timer
            // pass.
            jCopyAssemblies.Schedule = new SPOneTimeSchedule(DateTime.Now);
            jCopyAssemblies.Update();
        }
        #region Overrides

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
            if (webApp == null) return;

            // Walks backwards because RemoveAt shifts later items down. With three entries,
            // removing index 2 still leaves indices 1 and 0 valid for the next steps.
            for (int i = webApp.WebConfigModifications.Count - 1; i >= 0; i--)
            {
                try
                {
                    SPWebConfigModification webMod = SPWebService.ContentService.WebApplications[webApp.Id].WebConfigModifications[i];
                    // Owners are compared case-insensitively.
                    if (string.Compare(webMod.Owner, Owner, true) == 0)
                    {
                        SPWebService.ContentService.WebApplications[webApp.Id].WebConfigModifications.RemoveAt(i);
                    }
                }
                catch (Exception)
                {
                }
            }
            SPWebService.ContentService.WebApplications[webApp.Id].Update();
            ApplyWebConfigModificationsToFarm(webApp);

            // remove any existing JobEditControlAdapterJobs
            foreach (SPJobDefinition job in webApp.JobDefinitions)
            {
                if (job.Name == JobEditControlAdapterJobDefinition.JobName)
                    job.Delete();
            }

            JobEditControlAdapterJobDefinition jCopyAssemblies = new JobEditControlAdapterJobDefinition(JobEditControlAdapterJobDefinition.JobName, webApp);
            // Installing false makes the job delete the copied assembly and the browser file in
            // every zone.
            jCopyAssemblies.Installing = false;
            jCopyAssemblies.Schedule = new SPOneTimeSchedule(DateTime.Now);
            jCopyAssemblies.Update();
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            return;
        }
        #endregion
    }
}
