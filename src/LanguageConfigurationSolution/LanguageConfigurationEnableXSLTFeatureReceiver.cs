// This code will add the proper changes to web.config, that are needed for the system to work.
// You should not have to change any of this code for it to work, but if you do please update both xslt.FeatureReceiver and FeatureReceiver features.
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;

namespace LanguageConfigurationSolution
{
    /// <summary>
    /// Adds four owned web.config entries when activated on a web application and removes every
    /// entry carrying the same owner when deactivated, then applies each change across the farm.
    /// </summary>
    class LanguageConfigurationEnableXSLTFeatureReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Both prefixes register the same namespace and assembly, so a control in that namespace
        /// can be written with either prefix, for example LanguageConfiguration:LanguageLiteral or
        /// LC:LanguageLiteral.
        /// </summary>
        private string TAGPREFIX = "LanguageConfiguration";
        private string SHORTTAGPREFIX = "LC";

        private const string PAGESNODE = "pages";
        private const string CONTROLSNODE = "controls";

        /// <summary>
        /// This method will apply the necessary changes to web.config.
        /// </summary>
        /// <param name="webApp">SPWebApplication</param>
        private void ApplyWebConfigModificationsToFarm(SPWebApplication webApp)
        {
            // Writes all pending modifications of the farm's web service into the web.config
            // files; activation and deactivation both end here, after Update has stored the
            // changed collection.
            try
            {
                webApp.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access to the config files failed, so the error is written to the event log
                // under elevated privileges and then rethrown, which makes the feature operation
                // fail instead of finishing silently.
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    System.Diagnostics.EventLog.WriteEntry(typeof(LanguageConfigurationEnableXSLTFeatureReceiver).FullName, string.Format("Exception occured running the FeatureReceiver when ApplyWebConfigModifications was called.{0}If you give WSS_WPG user account full permission to the config folder the error will disappear!{0}{1}", Environment.NewLine, ex.ToString()), System.Diagnostics.EventLogEntryType.Error);
                });
                throw;
            }
        }

        private string Owner
        {
            get
            {
                // Each entry is tagged with the receiver's type name and full assembly name, and
                // deactivation removes entries by this value, so entries added under another
                // assembly version no longer match.
                return this.GetType().FullName + ", " + this.GetType().Assembly.FullName;
            }
        }

        private SPWebConfigModification AddPagesNode_modification
        {
            get
            {
                // EnsureSection creates an empty pages element under system.web when it is
                // missing; its path is the parent of the controls entry below.
                return new SPWebConfigModification
                (
                string.Format("{0}", PAGESNODE),
                "configuration/system.web"
                )
                {
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureSection,
                    Value = string.Format("<{0} />", PAGESNODE),
                    Owner = this.Owner
                };
            }
        }

        private SPWebConfigModification AddControlsNode_modification
        {
            get
            {
                // Ensures a controls element inside pages; it has to be added after the pages
                // entry because its path goes through that element.
                return new SPWebConfigModification
                (
                string.Format("{0}", CONTROLSNODE),
                string.Format("configuration/system.web/{0}", PAGESNODE)
                )
                {
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureSection,
                    Value = string.Format("<{0} />", CONTROLSNODE),
                    Owner = this.Owner
                };
            }
        }

        private SPWebConfigModification AddTagPrefix_modification
        {
            get
            {
                // ConfigurationReader serves only to supply the namespace and assembly name
                // written into the add element.
                Type theType = typeof(ConfigurationReader);
                return new SPWebConfigModification
                (
                string.Format("add[@tagPrefix='{0}']", TAGPREFIX),
                string.Format("configuration/system.web/{0}/{1}", PAGESNODE, CONTROLSNODE)
                )
                {
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    Value = string.Format("<add tagPrefix=\"{0}\" assembly=\"{2}\" namespace=\"{1}\" />", TAGPREFIX, theType.Namespace, theType.Assembly.FullName),
                    Owner = this.Owner
                };
            }
        }

        private SPWebConfigModification AddShortTagPrefix_modification
        {
            get
            {
                Type theType = typeof(ConfigurationReader);
                return new SPWebConfigModification
                (
                    string.Format("add[@tagPrefix='{0}']", SHORTTAGPREFIX),
                    string.Format("configuration/system.web/{0}/{1}", PAGESNODE, CONTROLSNODE)
                )
                {
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    Value = string.Format("<add tagPrefix=\"{0}\" assembly=\"{2}\" namespace=\"{1}\" />", SHORTTAGPREFIX, theType.Namespace, theType.Assembly.FullName),
                    Owner = this.Owner
                };
            }
        }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Parent is a web application only when the feature is scoped to one; at any other
            // scope nothing is changed.
            SPWebApplication webappTarget = properties.Feature.Parent as SPWebApplication;
            if (webappTarget == null) return;

            // Order matters: the two sections are listed before the tag entries whose paths rely
            // on them.
            webappTarget.WebConfigModifications.Add(AddPagesNode_modification);
            webappTarget.WebConfigModifications.Add(AddControlsNode_modification);
            webappTarget.WebConfigModifications.Add(AddTagPrefix_modification);
            webappTarget.WebConfigModifications.Add(AddShortTagPrefix_modification);

            webappTarget.Update();
            this.ApplyWebConfigModificationsToFarm(webappTarget);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {

            SPWebApplication webappTarget = properties.Feature.Parent as SPWebApplication;
            if (webappTarget == null) return;

            // Walks from the end so RemoveAt does not shift entries not yet checked; with five
            // entries, removing index 3 leaves indexes 0 to 2 in place.
            for (int i = webappTarget.WebConfigModifications.Count -1; i >= 0; i--)
            {
                try
                {
                    SPWebConfigModification item = webappTarget.WebConfigModifications[i];
                    // The owner comparison ignores case.
                    if (string.Compare(item.Owner, this.Owner, true) == 0)
                    {
                        webappTarget.WebConfigModifications.RemoveAt(i);
                    }
                }
                catch { }

            }

            // Stores the shortened collection, then rewrites web.config so the removed entries
            // disappear from the files.
            webappTarget.Update();
            this.ApplyWebConfigModificationsToFarm(webappTarget);
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }


        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

    }
}
