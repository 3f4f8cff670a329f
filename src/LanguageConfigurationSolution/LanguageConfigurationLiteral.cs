/*
 * Literal control that shows the configuration value for Key from the list named by
 * ConfigurationlistName; the lookup runs when child controls are created, so its result replaces
 * any Text set in markup.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;

namespace LanguageConfigurationSolution
{
    [ToolboxData("<{0}:LanguageLiteral ConfigurationListName=ConfigurationListName Key=Key runat=server></{0}:LanguageLiteral>")]
    public class LanguageLiteral: Literal
    {
        private string _Key;
        private string _ConfigurationlistName;

         [
        Category("Configuration"),
        Description("Key"),
        DefaultValue("")
        ]

        public string Key
        {
            get
            {
                return _Key;
            }
            set
            {
                _Key = value;
            }
        }

         [
        Category("Configuration"),
        Description("ConfigurationlistName"),
        DefaultValue("")
        ]

        public string ConfigurationlistName
        {
            get
            {
                return _ConfigurationlistName;
            }
            set
            {
                _ConfigurationlistName = value;
            }
        }



        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // DefaultValue only informs designers, so a Key or list name not set in markup reaches
            // the lookup as null rather than as an empty string.
            this.Text = ConfigurationReader.GetConfigurationValue(this.Key, this.ConfigurationlistName, string.Empty);
        }
    }
}
