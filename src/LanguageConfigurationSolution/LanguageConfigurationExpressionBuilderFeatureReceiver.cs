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
    /// Registers two expression builder entries under compilation/expressionBuilders when activated
    /// on a web application, both pointing at LanguageExpressionBuilder, so page markup can use
    /// either the LanguageConfiguration or the LC prefix; deactivation removes every entry carrying
    /// this receiver's owner value.
    /// </summary>
    class LanguageConfigurationExpressionBuilderFeatureReceiver : SPFeatureReceiver
    {
        private const string LANGUAGECONFIGURATIONPREFIX = "LanguageConfiguration";
        private const string LANGUAGECONFIGURATIONSHORTPREFIX = "LC";

        /// <summary>
        /// This method will apply the necessary changes to web.config.
        /// </summary>
        /// <param name="webApp">SPWebApplication</param>
        private void ApplyWebConfigModificationsToFarm(SPWebApplication webApp)
        {
            // Writes pending modifications into the farm's web.config files; if access to them is
            // denied, the error is logged under elevated privileges and rethrown so the feature
            // operation fails.
            try
            {
                webApp.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
            }
            catch (UnauthorizedAccessException ex)
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    System.Diagnostics.EventLog.WriteEntry(typeof(LanguageConfigurationExpressionBuilderFeatureReceiver).FullName, string.Format("Exception occured running the FeatureReceiver when ApplyWebConfigModifications was called.{0}If you give WSS_WPG user account full permission to the config folder the error will disappear!{0}{1}", Environment.NewLine, ex.ToString()), System.Diagnostics.EventLogEntryType.Error);
                });
                throw;
            }
        }

        private string Owner
        {
            get
            {
                // Entries are tagged and later removed by this type name and full assembly name,
                // so a different assembly version yields an owner that does not match older
                // entries.
                return this.GetType().FullName + ", " + this.GetType().Assembly.FullName;
            }
        }

        private SPWebConfigModification AddExpressionBuilder_modification
        {
            get
            {
                return new SPWebConfigModification
                (
                string.Format("add[@expressionPrefix='{0}']", LANGUAGECONFIGURATIONPREFIX),
                "configuration/system.web/compilation/expressionBuilders"
                )
                {
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    Value = string.Format("<add expressionPrefix=\"{0}\" type=\"{1},{2}\"/>", LANGUAGECONFIGURATIONPREFIX, typeof(LanguageExpressionBuilder).FullName, typeof(LanguageExpressionBuilder).Assembly.FullName),
                    Owner = this.Owner
                };
            }
        }

        private SPWebConfigModification AddExpressionBuilderShort_modification
        {
            get
            {
                return new SPWebConfigModification
                (
                    string.Format("add[@expressionPrefix='{0}']", LANGUAGECONFIGURATIONSHORTPREFIX),
                    "configuration/system.web/compilation/expressionBuilders"
                )
                {
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    Value = string.Format("<add expressionPrefix=\"{0}\" type=\"{1},{2}\"/>", LANGUAGECONFIGURATIONSHORTPREFIX, typeof(LanguageExpressionBuilder).FullName, typeof(LanguageExpressionBuilder).Assembly.FullName),
                    Owner = this.Owner
                };
            }
        }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Only a feature scoped to a web application has one as its parent; otherwise nothing
            // is changed.
            SPWebApplication webappTarget = properties.Feature.Parent as SPWebApplication;
            if (webappTarget == null) return;

            webappTarget.WebConfigModifications.Add(AddExpressionBuilder_modification);
            webappTarget.WebConfigModifications.Add(AddExpressionBuilderShort_modification);

            // Update persists the collection before the farm applies it to the files.
            webappTarget.Update();
            this.ApplyWebConfigModificationsToFarm(webappTarget);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {

            SPWebApplication webappTarget = properties.Feature.Parent as SPWebApplication;
            if (webappTarget == null) return;

            // Iterates backwards so RemoveAt does not shift the entries still to be checked.
            for (int i = webappTarget.WebConfigModifications.Count -1; i >= 0; i--)
            {
                SPWebConfigModification item = webappTarget.WebConfigModifications[i];
                // The owner comparison ignores case.
                if (string.Compare(item.Owner, this.Owner, true) == 0)
                {
                    webappTarget.WebConfigModifications.RemoveAt(i);
                }
            }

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
