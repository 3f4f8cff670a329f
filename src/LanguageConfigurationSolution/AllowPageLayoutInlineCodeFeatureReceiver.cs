using System;
using System.Security.Permissions;
using System.Diagnostics;
using System.Reflection;
using System.Security;
using System.Web.Hosting;
using System.Web.Security;
using System.Web.Compilation;
using System.Web;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing.Administration;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.Navigation;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.Search.Query;


namespace LanguageConfigurationSolution
{
    class AllowPageLayoutInlineCodeFeatureReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// When SPWebService.ApplyWebConfigModifications is called it connects to every WebApplication
        /// in the Farm. This will cause the entire farm's SharePoint Windows timerjob to rerun its
        /// web.config modifications jobs. This can cause heavy CPU load when many web applications
        /// are present.
        /// 
        /// By applying this method that CPU load can be drastically minimized at the cost of single
        /// permission issues. This can be solved as thus. Assuming that we use the default install of
        /// WSS we should first find our web application's web.config folder:
        /// inetpub\wwwroot\wss\VirtualDirectories\[Web App Port]
        /// 
        /// then we right click it and select Properties, navigate to the Security tab and give the 
        /// "WSS_WPG" user account full permission to the config folder.
        /// 
        /// After that a simple IISRESET will be required.
        /// </summary>
        private void ApplyWebConfigModificationsToFarm(SPWebApplication webApp)
        {
            // Only UnauthorizedAccessException is logged here; any other exception from the apply
            // call propagates without an event log entry.
            try
            {
                // This applies pending modifications for every web application in the farm's web
                // service, not only webApp.
                webApp.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
            }
            catch (UnauthorizedAccessException ex)
            {
                // Elevated so the event log entry is written under the application pool identity
                // rather than the requesting user.
                SPSecurity.RunWithElevatedPrivileges(delegate() {
                    EventLog.WriteEntry(this.GetType().FullName, string.Format(
                        "Exception occured running the FeatureReceiver when ApplyWebConfigModifications was called." +
                        "{0}If you give WSS_WPG user account full permission to the config folder the error will disappear!" +
                        "{0}{1}",
                        Environment.NewLine, ex.ToString()), EventLogEntryType.Error);
                });
                // Rethrown after logging so the feature activation or deactivation still fails.
                throw;
            }
        }

        /// <summary>
        /// Declare general variables
        /// </summary>
        private string Owner { get { return GetType().FullName + ", " + GetType().Assembly.FullName; } }

        /// <summary>
        /// he xml area that this modification is targed at
        /// </summary>
        private SPWebConfigModification AddPageParserPaths_modification
        {
            get
            {
                // Owner is empty here, so the removal loop in FeatureDeactivating never matches
                // this entry and the PageParserPaths node stays in web.config.
                return new SPWebConfigModification(
                    "PageParserPaths",
                    "configuration/SharePoint/SafeMode")
                {
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    Value = string.Format("<PageParserPaths></PageParserPaths>"),
                    Owner = String.Empty
                };
            }
        }

         /// <summary>
        /// Our web.config modification to allow inline code from a aspx layout in the "/_catalogs/masterpage/" folder
        /// </summary>
         private SPWebConfigModification AddPageParserPath_modification(SPSite site)
        {
            string virtualPath = SPUrlUtility.CombineUrl(site.RootWeb.RootFolder.ServerRelativeUrl, "/_catalogs/masterpage/*");
            // The name carries the VirtualPath predicate so each site collection gets its own node
            // in the shared web.config.
            return new SPWebConfigModification(
                string.Format("PageParserPath[@VirtualPath='{0}']", virtualPath),
                "configuration/SharePoint/SafeMode/PageParserPaths")
            {
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Value = string.Format("<PageParserPath VirtualPath=\"{0}\" CompilationMode=\"Always\" AllowServerSideScript=\"true\" />", virtualPath),
                Owner = Owner
            };
        }
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Only site-scoped activation is handled; any other parent returns without changes.
            SPSite site = properties.Feature.Parent as SPSite;
            if (site == null)
                return;

            // Add the web.config modification
            SPWebApplication webApp = site.WebApplication;
            // Added first because the next entry's path lies under the node this one ensures.
            webApp.WebConfigModifications.Add(AddPageParserPaths_modification);
            webApp.WebConfigModifications.Add(AddPageParserPath_modification(site));

            // Apply the web.config modification and push it down to all Front-end Web server
            webApp.Update();
            // Update persists the modification collection first, so the apply step has the new
            // entries to write out.
            ApplyWebConfigModificationsToFarm(webApp);
        }
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPSite site = properties.Feature.Parent as SPSite;
            if (site == null)
                return;

            SPWebApplication webApp = site.WebApplication;

            // Loop through all modifications and remove any "/_catalogs/masterpage/*" entries
            // that this feature owns.
            for (int c = webApp.WebConfigModifications.Count - 1; c >= 0; c--)
            {
                // Iterates from the end so RemoveAt does not shift entries still to be visited.
                SPWebConfigModification modification = webApp.WebConfigModifications[c];
                string virtualPath = SPUrlUtility.CombineUrl(site.RootWeb.RootFolder.ServerRelativeUrl, "/_catalogs/masterpage/*");
                // The Owner match ignores case. Entries from other owners or other site
                // collections are kept.
                if (string.Compare(modification.Owner, Owner, true) == 0 &&
                    modification.Value.Contains(string.Format("VirtualPath=\"{0}\"", virtualPath)))
                {
                    webApp.WebConfigModifications.RemoveAt(c);
                }
            }

            /// Apply the web.config modification and push it down to all Front-end Web server
            webApp.Update();
            ApplyWebConfigModificationsToFarm(webApp);
        }
        public override void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
    }
}
