using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Publishing;

namespace LanguageConfigurationSolution
{
    /// <summary>
    /// A language acces when one does -not- need a control to override e.g. the text property
    /// on some surrounding webcontrol and one therefor can use the LanguageEncodedLiteral that 
    /// is really fast.
    /// </summary>
    public class LanguageValue : Control
    {
        public LanguageValue() 
        {
        }

        private string _Key;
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

        private string _ConfigurationListName;
        public string ConfigurationlistName
        {
            get
            {
                return _ConfigurationListName;
            }
            set
            {
                _ConfigurationListName = value;
            }
        }


        /// <summary>
        /// Looked up again on every read, with nothing cached. Unlike LanguageEncodedLiteral,
        /// setting Key or ConfigurationlistName does not trigger a lookup.
        /// </summary>
        public string Value
        {
            get
            {
                return ConfigurationReader.GetConfigurationValue(Key, ConfigurationlistName, "");
            }
        }

    }
}
