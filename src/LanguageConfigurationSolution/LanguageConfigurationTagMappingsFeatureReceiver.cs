/*
 * Adds web.config tag mappings to a web application when the feature is activated and takes them
 * out when it is deactivated. Activation queues one modification per mapped control, saves the web
 * application and has the farm web service write pending modifications; deactivation drops the
 * entries stamped with this receiver's Owner and applies the same way. Both handlers return
 * without doing anything when the feature's parent is not a web application.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Publishing.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.Office.Server.Search.WebControls;

namespace LanguageConfigurationSolution
{
	/// <summary>
	/// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
	/// </summary>
	internal class LanguageConfigurationTagMappingsFeatureReceiver : SPFeatureReceiver
	{

		private const string PAGESNODE = "pages";
		private const string TAGMAPPINGNODE = "tagMapping";

		/// <summary>
		/// Writes the saved modification collection out to the web.config files; an access failure
		/// is logged under elevated privileges and rethrown with its stack intact, so activation or
		/// deactivation fails rather than leaving the config out of step.
		/// </summary>
		private void ApplyWebConfigModificationsToFarm(SPWebApplication webApp)
		{
			try
			{
				webApp.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
			}
			catch (UnauthorizedAccessException ex)
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
													{
														System.Diagnostics.EventLog.WriteEntry(this.GetType().FullName,
																		string.Format("Exception occured running the FeatureReceiver when ApplyWebConfigModifications was called.{0}If you give WSS_WPG user account full permission to the config folder the error will disappear!{0}{1}",
																		Environment.NewLine, ex.ToString()), System.Diagnostics.EventLogEntryType.Error);
													}
				);
				throw;
			}
		}

		/// <summary>
		/// Type name plus assembly full name; every modification this receiver adds carries it, so
		/// deactivation can tell them apart from entries added by other owners.
		/// </summary>
		private string Owner
		{
			get { return this.GetType().FullName + ", " + this.GetType().Assembly.FullName; }
		}

		/// <summary>
		/// Name is the XPath used to find the node under tagMapping, so EnsureChildNode keeps a
		/// single add element per tagType even if activation runs again.
		/// </summary>
		private SPWebConfigModification AddTagMapping_modification(Type tagType, Type mappedTagType)
		{
			return new SPWebConfigModification()
			{
				Path = string.Format("configuration/system.web/{0}/{1}", PAGESNODE, TAGMAPPINGNODE),
				Name = string.Format("add[@tagType='{0}']", tagType.FullName),
				Value = string.Format("<add tagType=\"{0}\" mappedTagType=\"{1}, {2}\" />", tagType.FullName, mappedTagType.FullName, mappedTagType.Assembly.FullName),
				Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
				Owner = this.Owner
			};
		}


		public override void FeatureActivated(SPFeatureReceiverProperties properties)
		{
			SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;

			if (webApp == null)
				return;

			webApp.WebConfigModifications.Add(AddTagMapping_modification(typeof(Microsoft.SharePoint.Publishing.WebControls.ContentByQueryWebPart), typeof(ContentByQueryWebPart)));
			webApp.WebConfigModifications.Add(AddTagMapping_modification(typeof(Microsoft.SharePoint.WebPartPages.DataFormWebPart), typeof(DataFormWebPart)));
			webApp.WebConfigModifications.Add(AddTagMapping_modification(typeof(Microsoft.Office.Server.Search.WebControls.CoreResultsWebPart), typeof(CoreResultsWebPart)));
			// Saves the queued modifications to the web application before the farm-wide apply
			// step.
			webApp.Update();

			ApplyWebConfigModificationsToFarm(webApp);
		}


		public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
		{

			SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;

			if (webApp == null)
				return;

			//remove web config modifications
			for (int i = webApp.WebConfigModifications.Count - 1; i >= 0; i--)
			{
				// The loop runs from the end, so RemoveAt(i) only shifts entries already checked;
				// with three entries, removing index 2 leaves indices 0 and 1 valid for the next
				// passes.
				SPWebConfigModification modification = webApp.WebConfigModifications[i];

				//only remove if it is ours
				if (string.Compare(modification.Owner, this.Owner, true) == 0)
				{
					webApp.WebConfigModifications.RemoveAt(i);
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
	}
}
