using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

namespace LanguageConfigurationSolution
{
    /// <summary>
    /// Special literal which both encodes output and retrieves the string from the language table
    /// </summary>
    public class LanguageEncodedLiteral : Literal
    {
        /// <summary>
        /// Encode mode HTML-encodes the looked-up text when it renders.
        /// </summary>
        public LanguageEncodedLiteral()
        {
            //mode is one of these:
            //
            //LiteralMode.Transform,
            //LiteralMode.PassThrough,
            //LiteralMode.Encode
            Mode = LiteralMode.Encode;
        }

        private void Update()
        {
            //Enforce that child controls are created before changing the Text property
            //as it might cause the control to be removed
            EnsureChildControls();
            // Runs on every assignment of Key or ConfigurationlistName. When both come from
            // markup, the first call sees the other still null, and the last assignment decides
            // Text.
            Text = ConfigurationReader.GetConfigurationValue(this.Key, ConfigurationlistName, "");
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
                Update();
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
                Update();
            }
        }
    }
}
