/*
 * Acts as the feature receiver for a site-collection-scoped feature that seeds and removes the
 * spider's settings in the root web's property bag, and it defines the key names the pages share.
 * Activation writes default values, and deactivation removes every key plus the site's stored
 * dependency map entry. Both return without doing anything when the feature's parent is not an
 * SPSite.
 */
using System.Security.Permissions;
using System.Web;
using System.Diagnostics;

using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Publishing.Fields;
using Microsoft.SharePoint.Publishing;

namespace Weltevik.Wss3.DependencySpiderSolution
{
    public class DependencySpiderFeatureReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Property bag keys read and written by the configuration page; every value is stored as a
        /// string, and booleans use the bool.ToString form.
        /// </summary>
        public const string DEPENDENCYSPIDERENABLEDKEY = "DependencySpider.Enabled";
        public const string DEPENDENCYSPIDERREPORTKEY = "DependencySpider.Report";
        public const string DEPENDENCYSPIDERSTOREMAPKEY = "DependencySpider.StoreMap";
        public const string DEPENDENCYSPIDERSPIDERENABLEDKEY = "DependencySpider.SpiderEnabled";
        public const string DEPENDENCYSPIDEREXCLUDERULESKEY = "DependencySpider.Exclude";
        public const string DEPENDENCYSPIDERINCLUDERULESKEY = "DependencySpider.Include";

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            Trace.WriteLine(this.GetType().FullName + ": FeatureActivated - start");
            SPSite rootSite = properties.Feature.Parent as SPSite;

            if (rootSite == null)
                return;


            using (SPWeb rootWeb = rootSite.OpenWeb(rootSite.RootWeb.ID))
            {
                // Sets overall enable and map storage on ("True"), and sets the report URL, crawl
                // rules and spider enable to null, which SyncControls shows as unchecked or empty.
                // Reactivating the feature overwrites any saved settings with these defaults.
                rootWeb.Properties[DEPENDENCYSPIDERENABLEDKEY] = true.ToString();
                rootWeb.Properties[DEPENDENCYSPIDERREPORTKEY] =null;
                rootWeb.Properties[DEPENDENCYSPIDERSTOREMAPKEY] = true.ToString();
                rootWeb.Properties[DEPENDENCYSPIDEREXCLUDERULESKEY] = null;
                rootWeb.Properties[DEPENDENCYSPIDERINCLUDERULESKEY] = null;
                rootWeb.Properties[DEPENDENCYSPIDERSPIDERENABLEDKEY] = null;
                rootWeb.Properties.Update();
            }
            Trace.WriteLine(this.GetType().FullName + ": FeatureActivated - end");
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            Trace.WriteLine(this.GetType().FullName + ": FeatureDeactivating - start");
            SPSite rootSite = properties.Feature.Parent as SPSite;

            if (rootSite == null)
                return;

            using (SPWeb rootWeb = rootSite.OpenWeb(rootSite.RootWeb.ID))
            {
                rootWeb.Properties.Remove(DEPENDENCYSPIDERENABLEDKEY);
                rootWeb.Properties.Remove(DEPENDENCYSPIDERREPORTKEY);
                rootWeb.Properties.Remove(DEPENDENCYSPIDERSTOREMAPKEY);
                rootWeb.Properties.Remove(DEPENDENCYSPIDEREXCLUDERULESKEY);
                rootWeb.Properties.Remove(DEPENDENCYSPIDERINCLUDERULESKEY);
                rootWeb.Properties.Remove(DEPENDENCYSPIDERSPIDERENABLEDKEY);
                rootWeb.Properties.Update();
            }

            // Removes this site's entry, keyed by site ID, from the map storage kept for the whole
            // web application, after the root web's properties have been committed.
            DependencyMapStorageCollection col = new DependencyMapStorageCollection(rootSite.WebApplication);
            col.Remove(rootSite.ID);
            Trace.WriteLine(this.GetType().FullName + ": FeatureDeactivating - end");
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
