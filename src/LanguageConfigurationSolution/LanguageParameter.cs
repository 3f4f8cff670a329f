/*
 * Supplies a data source parameter value from the configuration list. When both a list name and a
 * key are set, Evaluate reads the localized value through ConfigurationReader for the current
 * web's language. Otherwise it defers to the standard Parameter behaviour.
 */
using System;
using System.Diagnostics;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;

namespace LanguageConfigurationSolution
{
    /// <summary>
    /// Can be included in the selectparameter collection in a SPDataSource
    /// </summary>
    public class LanguageParameter : Parameter
    {
        private string key;
        public string Key
        {
            get 
            {
                return key;
            }
            set 
            { 
                key = value;
            }
        }
        private string _ConfigurationlistName;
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

        /// <summary>
        /// Both properties must be non-empty. A key without a list name is handed to base.Evaluate
        /// instead.
        /// </summary>
        protected override object Evaluate(HttpContext context, Control control)
        {
            if (!string.IsNullOrEmpty(ConfigurationlistName) && !string.IsNullOrEmpty(Key))
            {
                return GetConfigValue();
            }
            else
            {
                return base.Evaluate(context, control);
            }
        }

        /// <summary>
        /// Errors from the lookup are logged and swallowed, so the data source still gets a value:
        /// "" on failure, or null when the item has no value for the language.
        /// </summary>
        private string GetConfigValue()
        {

            string value = string.Empty;

            try
            {
                value = ConfigurationReader.GetConfigurationValue(Key, _ConfigurationlistName, "");
            }
            catch (Exception ex)
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    EventLog.WriteEntry(this.GetType().FullName, string.Format(
                        "Failed to retrieve the configuration value for key '{0}' from the list '{1}'." +
                        "{2}{3}",
                        Key, _ConfigurationlistName, Environment.NewLine, ex.ToString()), EventLogEntryType.Error);
                });
            }

            return value;
        }
    }
}
