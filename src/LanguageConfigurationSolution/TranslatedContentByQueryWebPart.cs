using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Publishing.WebControls;

namespace LanguageConfigurationSolution
{
    /// <summary>
    /// This web part is extended so you can add the LanguageConfigurationExtensionObject instance as a XSLT argument.
    /// The extension object is registered under the namespace "urn:LanguageConfiguration".
    /// </summary>
    public class ContentByQueryWebPart : Microsoft.SharePoint.Publishing.WebControls.ContentByQueryWebPart
    {
        /// <summary>
        /// This is to add XSLT argument to be available for the XSLT if you want to do more than one been modified in an XSLT
        /// </summary>
        /// <param name="argList"></param>
        protected override void ModifyXsltArgumentList(ArgumentClassWrapper argList)
        {
            // The class shares the simple name of its base, so the base is written fully
            // qualified. Base arguments are added first. The XSLT reaches the object by declaring
            // the namespace, e.g. xmlns:lc="urn:LanguageConfiguration".
            base.ModifyXsltArgumentList(argList);
            //Add custom XSLT argument
            argList.AddExtensionObject("urn:LanguageConfiguration", LanguageConfigurationExtensionObject.Instance);
        }
    }
}
