/*
 * Lets the XSLT of this data form web part call LanguageConfigurationExtensionObject methods under
 * the namespace urn:LanguageConfiguration, alongside the base part's own arguments.
 */
namespace LanguageConfigurationSolution
{
	public class DataFormWebPart: Microsoft.SharePoint.WebPartPages.DataFormWebPart
	{
		protected override void ModifyXsltArgumentList(Microsoft.SharePoint.WebPartPages.ArgumentClassWrapper argList)
		{
			base.ModifyXsltArgumentList(argList);
			argList.AddExtensionObject("urn:LanguageConfiguration", LanguageConfigurationExtensionObject.Instance);
		}
	}
}
