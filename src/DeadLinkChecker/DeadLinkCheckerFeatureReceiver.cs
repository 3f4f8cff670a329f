/*
 * Creates the list that stores broken links when the feature is activated on a site collection,
 * unless the root web already has one at Lists/BrokenLinks. The new list gets two required text
 * fields, Referer and Problem, next to the built-in Title, which the job fills with the broken
 * link's URL.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;

namespace DeadLinkChecker
{
    class DeadLinkCheckerFeatureReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPSite site = properties.Feature.Parent as SPSite;

            SPList bllist = null;
            try
            {
                // GetList throws when no list exists at that URL, so any exception counts as
                // "missing" and leads to creation below.
                bllist = site.RootWeb.GetList(site.RootWeb.ServerRelativeUrl.TrimEnd('/') + "/Lists/BrokenLinks");
            }
            catch
            {
                bllist = null;
            }
            
            if (bllist == null)
            {
                Guid bllistguid = site.RootWeb.Lists.Add("BrokenLinks", "Broken links", SPListTemplateType.GenericList);
                bllist = site.RootWeb.Lists[bllistguid];
                bllist.Fields.Add("Referer", SPFieldType.Text, true);
                bllist.Fields.Add("Problem", SPFieldType.Text, true);          
                bllist.Update();
            }
        }

        /// <summary>
        /// Deactivation leaves the list and its recorded items in place.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {

        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {

        }
    }
}
