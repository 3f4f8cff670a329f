using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.Office.Server.Search.Query;
using Microsoft.Office.Server.Search.WebControls;

namespace LanguageConfigurationSolution
{
    /// <summary>
    /// Search core results web part which makes the LanguageConfigurationExtensionObject
    /// available to its XSLT under the namespace "urn:LanguageConfiguration".
    /// </summary>
    public class CoreResultsWebPart : Microsoft.Office.Server.Search.WebControls.CoreResultsWebPart
    {
        /// <summary>
        /// This is to add XSLT argument to be available for the XSLT if you want to do more than one been modified in an XSLT
        /// </summary>
        /// <param name="argList"></param>
        protected override void ModifyXsltArgumentList(ArgumentClassWrapper argList)
        {
            // Base arguments come first, then the same shared Instance under the same namespace as
            // the content query part, so one XSLT prefix works in both.
            base.ModifyXsltArgumentList(argList);
            // to be used for XSLT
            argList.AddExtensionObject("urn:LanguageConfiguration", LanguageConfigurationExtensionObject.Instance);
        }
    }
}
