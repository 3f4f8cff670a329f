/*
 * Fills a HyperLink's target, text and address from configuration keys when its child controls are
 * created, so markup names keys instead of fixed values. Each set key is read through
 * ConfigurationReader from the list named by ConfigurationlistName, and any failure is written to
 * the event log under elevated privileges before it is rethrown.
 */
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace LanguageConfigurationSolution
{
	[System.Web.UI.ToolboxData("<{0}:ConfigurationHyperlink runat=server></{0}:ConfigurationHyperlink>")]
	public class ConfigurationHyperlink : HyperLink
	{
		public string TextKey { get; set; }
		public string TargetKey { get; set; }
		public string UrlKey { get; set; }
		public string ConfigurationlistName { get; set; }


		protected override void CreateChildControls()
		{
			base.CreateChildControls();
			
			try
			{
				if(!string.IsNullOrEmpty(TargetKey))
				{
					Target = ConfigurationReader.GetConfigurationValue(TargetKey, ConfigurationlistName, "");
				}
					
				if(!string.IsNullOrEmpty(TextKey))
				{
					Text = ConfigurationReader.GetConfigurationValue(TextKey, ConfigurationlistName, "");
				}
				
				if(!string.IsNullOrEmpty(UrlKey))
				{
					string url = ConfigurationReader.GetConfigurationValue(UrlKey, ConfigurationlistName, "");
					
					// An empty lookup leaves any NavigateUrl set in markup in place, unlike Target
					// and Text, which are overwritten whenever their key is set.
					if(!string.IsNullOrEmpty(url))
					{
					   base.NavigateUrl = url;			
					}
				}

			}
			catch (Exception ex)
			{
				SPSecurity.RunWithElevatedPrivileges(delegate()
													 {
														 System.Diagnostics.EventLog.WriteEntry(this.GetType().FullName,
														 		string.Format("Error occured.{0}{1}", Environment.NewLine, ex.ToString()),
														 		System.Diagnostics.EventLogEntryType.Error);
													 }
					);
				throw ex;
			}
		}		
	}
}
