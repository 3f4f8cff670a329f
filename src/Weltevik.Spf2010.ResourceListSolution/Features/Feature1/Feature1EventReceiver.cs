using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Weltevik.Spf2010.ResourceListSolution;
using System.IO;

namespace Weltevik.Spf2010.ResourceListSolution.Features.Feature1 {
	/// <summary>
	/// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
	/// </summary>
	/// <remarks>
	/// The GUID attached to this class may be used during packaging and should not be modified.
	/// </remarks>

	[Guid("bc5c8f29-b144-414c-85aa-b8707880eea5")]
	public class Feature1EventReceiver : SPFeatureReceiver {
        private const string OWNER = "Weltevik.Spf2010.ResourceListSolution.FeatureExpressionBuilder";
        private const string EXPRESSIONBUILDERPREFIX = "ResourceList";

        /// <summary>
        /// Called after a feature has been activated.
        /// </summary>
        /// <param name="properties">Properties of the feature receiver.</param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties) {
            // Only web-application-scoped activation does anything; any other parent returns
            // immediately.
            SPWebApplication webAppln = properties.Feature.Parent as SPWebApplication;
            if (webAppln == null) return;

            // register the expressionbuilder
            SPWebConfigModification webConfigMod = new SPWebConfigModification();
            webConfigMod.Path = @"configuration/system.web/compilation/expressionBuilders";
            // Name is an XPath under Path. EnsureChildNode uses it to find an existing entry
            // instead of adding a duplicate.
            webConfigMod.Name = string.Format(@"add[@expressionPrefix='{0}']", EXPRESSIONBUILDERPREFIX);
            webConfigMod.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
            // The assembly-qualified name lets ASP.NET resolve the expression builder type by its
            // full assembly identity.
            webConfigMod.Value = string.Format(@"<add expressionPrefix=""{0}"" type=""{1}""/>", EXPRESSIONBUILDERPREFIX, typeof(ResourceListExpressionBuilder).AssemblyQualifiedName);
            // The deactivation code finds and removes exactly these modifications by this owner.
            webConfigMod.Owner = OWNER;
            webAppln.WebConfigModifications.Add(webConfigMod);

            // propagate modifications
            // The propagation has to be done in two calls because it is not setup as a 
            // single transaction
            webAppln.Update();

            // Applies the pending modifications to the web.config files.
            webAppln.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
            // The logging service is farm-wide. Deactivating on any one web application deletes it
            // for all of them.
            LoggingService.RegisterLoggingService(webAppln.Farm);
        }

        /// <summary>
        /// Called during deactivation of the feature. 
        /// </summary>
        /// <param name="properties">Properties of the feature receiver.</param>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties) {
            SPWebApplication webAppln = properties.Feature.Parent as SPWebApplication;
            if (webAppln == null) return;

            // Reverse logic because of deletion of modifications while iterating
            // and SharePoint is bleeding slow at the first modification
            for (int i = webAppln.WebConfigModifications.Count - 1; i >= 0; i--) {
                SPWebConfigModification webConfigMod = webAppln.WebConfigModifications[i];
                // The owner is matched without regard to case.
                if (string.Equals(webConfigMod.Owner, OWNER, StringComparison.InvariantCultureIgnoreCase)) {
                    webAppln.WebConfigModifications.RemoveAt(i);
                }
            }

            // propagate modifications
            // The propagation has to be done in two calls because it is not setup as a 
            // single transaction
            webAppln.Update();
            webAppln.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
            LoggingService.UnRegisterLoggingService(webAppln.Farm);
        }
	}
}
