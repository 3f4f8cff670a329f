/*
 * Code-behind of a user control that picks the language configuration list with an asset URL
 * picker: the first load fills the picker from the root web's LanguageConfigurationList property,
 * and the LanguageConfigurationList property turns the picked URL back into the list's root folder
 * URL.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Publishing.WebControls;

namespace LanguageConfigurationSolution
{
    public class LanguageConfigurationListSelector : System.Web.UI.UserControl
    {
        protected AssetUrlSelector AssetUrlSelector1;

        public string LanguageConfigurationList
        {
            get
            {
                EnsureChildControls();
                try
                {
                    SPList foundList = SPContext.Current.Site.RootWeb.GetList(AssetUrlSelector1.AssetUrl);
                    return foundList.RootFolder.Url;
                }
                catch
                {
                    // Any failure, such as an empty selection or a URL with no list behind it,
                    // gives null.
                    return null;
                }
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Filling only on the first request keeps a choice the user made before a postback.
            if (!Page.IsPostBack)
            {
                if (SPContext.Current != null)
                {
                    string configListUrl = SPContext.Current.Site.RootWeb.Properties["LanguageConfigurationList"];
                    if (!string.IsNullOrEmpty(configListUrl))
                    {
                        // Joins the stored value to the site's server-relative URL, so "/sites/a"
                        // and "Lists/Config" give "/sites/a/Lists/Config"; an empty value is left
                        // as it is.
                        configListUrl = SPUrlUtility.CombineUrl(SPContext.Current.Site.ServerRelativeUrl, configListUrl);
                    }
                    AssetUrlSelector1.AssetUrl = configListUrl;
                    AssetUrlSelector1.DefaultOpenLocationUrl = SPContext.Current.Site.ServerRelativeUrl;
                }
            }
        }
    }
}
