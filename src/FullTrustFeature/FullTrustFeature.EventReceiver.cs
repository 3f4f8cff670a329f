using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace FullTrustFeature
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    internal class FullTrustFeatureReceiver : SPFeatureReceiver
    {
        private const string TRUSTNODE = "trust"; //Trust node.
        private const string FULLVALUE = "Full";  //Full trust level value.

        /// <summary>
        /// Applies all the WebConfigurations to the Farm.
        /// </summary>
        /// <param name="webApp">Web application object.</param>
        private void ApplyWebConfigModificationsToFarm(SPWebApplication webApp)
        {
            //Apply the modifications to the farm.
            try
            {
                SPWebService webservice = webApp.Farm.Services.GetValue<SPWebService>();
                webservice.ApplyWebConfigModifications();
            }
            catch (System.UnauthorizedAccessException ex)
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    //write to the event log that an exception occured with the message why it happened.
                    System.Diagnostics.EventLog.WriteEntry(this.GetType().FullName,
                        string.Format("Exception occured running the FeatureReceiver when ApplyWebConfigModifications was called.{0}If you give WSS_WPG user account full permission to the config folder the error will disappear!{0}{1}", System.Environment.NewLine, ex.ToString()),
                        System.Diagnostics.EventLogEntryType.Error);
                });
                // The error is rethrown after logging, so the caller still sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Gets the owner of the modification.
        /// Most of the time, 'the owner' is the class which makes the modification, with its assembly name to make it uniquely identifiable.
        /// </summary>
        /// <returns>The owner</returns>
        private string Owner
        {
            // The owner string includes the assembly's full name, version included, and
            // deactivation removes only entries whose owner matches it (ignoring case). An entry
            // added by a build with a different assembly version is therefore left in place.
            get { return this.GetType().FullName + ", " + this.GetType().Assembly.FullName; }
        }

        /// <summary>
        /// Web Config modification to add to the web config file.
        /// </summary>
        private SPWebConfigModification AddTrustLevelFull_modification
        {
            get
            {
                // EnsureAttribute sets level="Full" on the existing system.web/trust element. The
                // owner tag is what lets deactivation find this entry again.
                return new SPWebConfigModification("level", "configuration/system.web/trust")
                {
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute,
                    Value = FULLVALUE,
                    Owner = this.Owner,
                };
            }
        }

        /// <summary>
        /// Occurs after a Feature is activated.
        /// </summary>
        /// <param name="properties">An SPFeatureReceiverProperties object that represents the properties of the event handler.</param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;

            // If the feature's parent is not a web application, nothing is changed.
            if (webApp == null)
                return; //the feature is scoped incorrectly

            //add it to the web config file.
            webApp.WebConfigModifications.Add(AddTrustLevelFull_modification);

            //Apply these modifications to the web application configuration file
            webApp.Update();
            // Update runs first so the stored collection includes the new entry before the farm
            // applies it to the web.config files.
            this.ApplyWebConfigModificationsToFarm(webApp);

        }


        /// <summary>
        /// Occurs when a Feature is deactivated.
        /// </summary>
        /// <param name="properties">An SPFeatureReceiverProperties object that represents the properties of the event handler.</param>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {

            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;

            if (webApp == null)
                return; //the feature is scoped incorrectly

                //This deletes all the modification this feature ever made to the web application config files.
                for (int i = webApp.WebConfigModifications.Count - 1; i >= 0; i--)
                {
                    // A failure on one entry is ignored, so the remaining entries are still
                    // checked.
                    try
                    {
                        SPWebConfigModification webConfig = webApp.WebConfigModifications[i];

                        //Remove the modification made by this feature only.
                        if (string.Compare(webConfig.Owner, this.Owner, true) == 0)
                        {
                            // The loop runs from the end, so RemoveAt(i) only shifts entries that
                            // have already been checked, and no entry is skipped.
                            webApp.WebConfigModifications.RemoveAt(i);
                        }
                    }
                    catch (Exception) { }
                }

                //Apply these modifications to the web application configuration file
                webApp.Update();
                // Update runs first so the removals are stored before the farm rewrites the
                // web.config files.
                this.ApplyWebConfigModificationsToFarm(webApp);


        }

        /// <summary>
        /// Occurs after a Feature is installed.
        /// </summary>
        /// <param name="properties">An SPFeatureReceiverProperties object that represents the properties of the event handler.</param>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }


        /// <summary>
        /// Occurs when a Feature is uninstalled.
        /// </summary>
        /// <param name="properties">An SPFeatureReceiverProperties object that represents the properties of the event handler.</param>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
