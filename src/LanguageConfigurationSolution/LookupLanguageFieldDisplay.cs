/*
 * Renders, HTML-encoded, the localized text for the current list item's lookup column. The display
 * text of the lookup becomes the key into the configuration list, read for the current web's
 * language. An empty string is written when the field name is unset, there is no current item, the
 * field is not a lookup, or any step throws. Anything thrown is logged to the event log.
 */
using System;
using System.Diagnostics;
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

namespace LanguageConfigurationSolution
{
    /// <summary>
    /// 
    /// Displays the localized value of a lookup column (specified in the property FieldName)
    /// of the current item. The lookup value is used as the key in the configuration list.
    /// 
    /// </summary>
    /// 
    public class LookupLanguageFieldDisplay:System.Web.UI.Control
    {
        private string _ConfigurationListName;
        public string ConfigurationListName
        {
            get { return _ConfigurationListName; }
            set { _ConfigurationListName = value; }
        }

        private string _FieldName;
        public string FieldName
        {
            get { return _FieldName; }
            set { _FieldName = value; }
        }
        
        protected override void Render(HtmlTextWriter output)
        {
            // Encoding here means configuration values are written as text, not as markup.
            output.Write(SPHttpUtility.HtmlEncode(GetText()));
        }

        protected string GetText()
        {
            string value = string.Empty;
            if (!string.IsNullOrEmpty(FieldName))
            {
                try
                {
                    if (SPContext.Current != null && SPContext.Current.ListItem != null)
                    {
                        // FieldName is the field's internal name, not its display name.
                        SPField field = SPContext.Current.ListItem.Fields.GetFieldByInternalName(FieldName);
                        if (field is SPFieldLookup)
                        {
                            // The stored lookup value has the form "id;#text", for example
                            // "3;#Sweden". SPFieldLookupValue splits it so LookupValue gives
                            // "Sweden", which becomes the configuration key.
                            string fieldValue = SPContext.Current.ListItem[field.Id].ToString();
                            SPFieldLookupValue lv = new SPFieldLookupValue(fieldValue);

                            value =
                                ConfigurationReader.GetConfigurationValue(
                                    lv.LookupValue, 
                                    ConfigurationListName, ""
                                );
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This is written as an information entry, the default type, and the control
                    // then renders an empty string.
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        EventLog.WriteEntry(this.GetType().FullName,
                                            string.Format(
                                                "Failed on FieldName \"{0}\"\r\n{1}",
                                                FieldName,
                                                ex.ToString()
                                            )
                                            );
                    });

                }
            }
            return value;
        }

    }

}
