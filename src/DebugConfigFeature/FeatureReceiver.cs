/*
 * Turns on debugging settings for a SharePoint web application while the feature is active. On
 * activation it builds three attribute modifications (a call stack flag on the SafeMode node,
 * customErrors mode Off and compilation debug true), stores them on the parent web application and
 * has the farm web service apply them. On deactivation it removes every stored modification tagged
 * with the shared owner value and applies again. The owner constant links the two paths, because
 * removal finds entries only by that tag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;
using System.Web.Configuration;

namespace DebugConfigFeature
{
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public sealed class FeatureReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Removal matches on this exact string, so changing it would leave entries added under the
        /// old value in place after deactivation.
        /// </summary>
        private const string OwnerModif = "DebugConfigFeature";

        private string UrlBp = string.Empty;

        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // A true value sends AddOrRemoveHandler down the removal branch.
            bool RemoveModification = true;

            AddOrRemoveHandler(properties, RemoveModification);
        }

        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            bool RemoveModification = false;

            AddOrRemoveHandler(properties, RemoveModification);
        }


        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }


        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        private void AddOrRemoveHandler(SPFeatureReceiverProperties properties, bool removeModification)
        {
            if (properties == null) throw new ArgumentNullException("properties");
            // The feature's parent is cast to a web application, whose WebConfigModifications
            // collection holds the entries that both branches add or remove.
            SPWebApplication oWebApp = properties.Feature.Parent as SPWebApplication;

            if (!removeModification)
                AddConfigurationToWebConfig(oWebApp, removeModification);
            else
                RemoveWebConfigEntries(oWebApp, OwnerModif);

            // Saves the web application after either branch, so its stored modification collection
            // matches what was just added or removed.
            oWebApp.Update();

        }

        public void AddConfigurationToWebConfig(SPWebApplication app, bool removeModification)
        {
            List<SPWebConfigModification> webConfigModifications = new List<SPWebConfigModification>();

            //Add Elements in Elements Collection
            webConfigModifications.Add(GetSPWebModifAttribut("CallStack", "configuration/SharePoint/SafeMode", "true"));
            webConfigModifications.Add(GetSPWebModifAttribut("mode", "configuration/system.web/customErrors", "Off"));
            webConfigModifications.Add(GetSPWebModifAttribut("debug", "configuration/system.web/compilation", "true"));


            // Add Elements from Elements Collection to WebAppConfiguration
            foreach (SPWebConfigModification webConfigMod in webConfigModifications)
            {
                app.WebConfigModifications.Add(webConfigMod);
            }

            webConfigModifications.Clear();
            // The collection must be saved with Update before ApplyWebConfigModifications, which
            // writes the stored modifications out to the web.config files.
            app.Update();

            // Have SharePoint Apply the Web Config Modifications
            SPWebService contentService = SPFarm.Local.Services.GetValue<SPWebService>();
            contentService.ApplyWebConfigModifications();
        }

        private SPWebConfigModification GetSPWebModifChild(string name, string xpath, string Nodetext)
        {
            // The name and xpath passed to the constructor together identify the entry; Nodetext
            // supplies the XML of the child node.
            SPWebConfigModification spWebConfigMod = new SPWebConfigModification(name, xpath);
            spWebConfigMod.Owner = OwnerModif;
            spWebConfigMod.Sequence = 0;
            // EnsureChildNode adds the Nodetext XML as a child of the node at xpath if it is not
            // already there.
            spWebConfigMod.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
            spWebConfigMod.Value = Nodetext;

            return spWebConfigMod;
        }


        private SPWebConfigModification GetSPWebModifSection(string name, string xpath)
        {
            SPWebConfigModification spWebConfigMod = new SPWebConfigModification(name, xpath);
            spWebConfigMod.Owner = OwnerModif;
            spWebConfigMod.Sequence = 0;
            // EnsureSection creates the section given by name under xpath; no Value is set for
            // this type.
            spWebConfigMod.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureSection;

            return spWebConfigMod;
        }

        private SPWebConfigModification GetSPWebModifAttribut(string name, string xpath, string value)
        {
            // For EnsureAttribute, name is the attribute name and xpath selects the element that
            // carries it.
            SPWebConfigModification spWebConfigMod = new SPWebConfigModification(name, xpath);
            spWebConfigMod.Owner = OwnerModif;
            spWebConfigMod.Sequence = 0;
            // EnsureAttribute sets the named attribute to value on the node at xpath, so ("debug",
            // ".../compilation", "true") yields debug="true" on the compilation element.
            spWebConfigMod.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute;
            spWebConfigMod.Value = value;

            return spWebConfigMod;
        }



        private void RemoveWebConfigEntries(SPWebApplication oWebApp, string owner)
        {
            Collection<SPWebConfigModification> configMods = oWebApp.WebConfigModifications;
            int iNumModsBefore = configMods.Count;
            // Walks from the end so that removing an entry does not shift the indices still to be
            // visited; walking forward would skip the entry that follows each removal.
            for (int count = configMods.Count - 1; count >= 0; count--)
            {
                SPWebConfigModification configMod = configMods[count];
                if (configMod.Owner == owner)
                    configMods.Remove(configMod);
            }

            // Comparing the counts means the update and reapply run only when at least one owned
            // entry was removed; if none matched, nothing is written.
            if (iNumModsBefore > configMods.Count)
            {
                // Update the web application
                oWebApp.Update();
                // Apply the changes
                SPWebService contentService = SPFarm.Local.Services.GetValue<SPWebService>();
                contentService.ApplyWebConfigModifications();
            }
        }
    }
}
