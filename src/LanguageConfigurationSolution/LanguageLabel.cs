/*
 * Label whose text is looked up by Key in the configuration list named by ConfigurationlistName
 * when child controls are created.
 */
using System.Web.UI.WebControls;

namespace LanguageConfigurationSolution
{
	public class LanguageLabel : Label
	{
		public string Key { get; set; }
		public string ConfigurationlistName { get; set; }
		protected override void CreateChildControls()
		{
			base.CreateChildControls();
			Text = ConfigurationReader.GetConfigurationValue(Key, ConfigurationlistName, "");
		}
	}
}
