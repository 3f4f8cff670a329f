/*
 * Adds the error-page HTTP module to the web.config of the web application the feature is scoped
 * to, and removes it again on deactivation. Activation adds one EnsureChildNode modification under
 * configuration/system.web/httpModules, saves it with Update, and then pushes the saved set
 * through the farm's web service. Deactivation removes every saved modification whose Owner
 * matches this receiver, then saves and applies in the same order. The Owner string links the two
 * steps, so both must compute it the same way. Installing and uninstalling do nothing.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Diagnostics;

namespace Weltevik.Moss2007.CustomErrorPageSolution
{
    public class CustomErrorPageFeature : SPFeatureReceiver
    {
        const string MODULENAME = "CustomErrorPageModule";

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;

            // For a feature whose parent is not a web application, such as a site or web,
            // activation makes no change.
            if (webApp == null) return;

            webApp.WebConfigModifications.Add(AddCustomPageModule_modification);

            webApp.Update();

            ApplyWebConfigModificationsToFarm(webApp);
        }

        private void ApplyWebConfigModificationsToFarm(SPWebApplication webApp)
        {
            try
            {
                // An UnauthorizedAccessException is only written to debug output. The modification
                // is already saved on the web application by then; it just isn't applied to the
                // servers in this call.
                webApp.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
            }
            catch (System.UnauthorizedAccessException ex)
            {
                Debug.WriteLine(ex.ToString());
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;

            if (webApp == null) return;

            // Walks backwards so that RemoveAt(i) shifts only entries that have already been
            // checked.
            for (int i = webApp.WebConfigModifications.Count - 1; i >= 0; i--)
            {
                try
                {
                    SPWebConfigModification modification = webApp.WebConfigModifications[i];
                    // The comparison ignores case, and entries added by other owners are left in
                    // place.
                    if (String.Compare(modification.Owner, Owner, true) == 0)
                    {
                        // So remove it, if it has the same owner name.
                        webApp.WebConfigModifications.RemoveAt(i);
                    }
                }
                catch (Exception)
                {
                }
            }

            webApp.Update();

            ApplyWebConfigModificationsToFarm(webApp);
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        string Owner
        {
            get
            {
                // Combines the receiver's full type name and its assembly's full name into one
                // string, separated by ", ".
                return this.GetType().FullName + ", " + this.GetType().Assembly.FullName;
            }
        }

        SPWebConfigModification AddCustomPageModule_modification
        {
            get
            {
                // The add[@name='CustomErrorPageModule'] path identifies the node, so
                // EnsureChildNode can find an existing entry instead of adding a second one.
                SPWebConfigModification mod = new SPWebConfigModification(String.Format("add[@name='{0}']", MODULENAME), "configuration/system.web/httpModules");
                mod.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                mod.Value = String.Format("<add name=\"{0}\" type=\"{1}\" />", MODULENAME, typeof(CustomErrorPageModule).AssemblyQualifiedName);
                mod.Owner = Owner;
                return mod;
            }
        }
    }
}
