/*
 * Lets a user view and change, on an application page, the two web properties that switch sitemap
 * generation on and set the host used in sitemap links. ShowData fills the checkbox and text box
 * from the property bag on a non-postback load. It runs again after btnSave_Click writes the
 * control values back and calls Properties.Update.
 */
using System;
using System.ComponentModel.Design;
using System.Web.UI.WebControls;
using System.Xml.XPath;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Weltevik.Moss2007.XmlSitemapSolution2
{
    public class ManageXmlSitemap : LayoutsPageBase
    {
        public const string XMLSITEMAPENABLED = "XmlSitemapEnabled";
        public const string XMLSITEMAPURL = "XmlSitemapUrl";

        protected CheckBox cbEnabled;
        protected TextBox tbSiteUrl;

        protected override void OnLoad(EventArgs e)
        {
            // Skipping postbacks matters because OnLoad runs before the click handler, so
            // reloading here would overwrite what the user entered before btnSave_Click reads it.
            if (!IsPostBack && SPContext.Current != null && SPContext.Current.Site != null)
            {
                ShowData();
            }
            base.OnLoad(e);
        }

        public void ShowData()
        {
            using (SPWeb mySite = SPContext.Current.Site.OpenWeb())
            {
                bool bEnabled = false;
                if (mySite.Properties.ContainsKey(XMLSITEMAPENABLED))
                {
                    // A stored value that bool.TryParse rejects is shown as unchecked rather than
                    // failing the page.
                    if (!bool.TryParse(mySite.Properties[XMLSITEMAPENABLED], out bEnabled))
                    {
                        bEnabled = false;
                    }
                }

                string sitemapUrl = string.Empty;
                if (mySite.Properties.ContainsKey(XMLSITEMAPURL))
                {
                    sitemapUrl = mySite.Properties[XMLSITEMAPURL];
                }
                // A missing or empty URL is displayed as the site collection URL, the same
                // fallback the timer job uses when it builds links.
                if (string.IsNullOrEmpty(sitemapUrl))
                {
                    sitemapUrl = SPContext.Current.Site.Url;
                }

                cbEnabled.Checked = bEnabled;
                tbSiteUrl.Text = sitemapUrl;
            }
        }

        public void btnSave_Click(object sender, EventArgs e)
        {
            using (SPWeb mySite = SPContext.Current.Site.OpenWeb())
            {
                mySite.Properties[XMLSITEMAPENABLED] = cbEnabled.Checked.ToString();
                mySite.Properties[XMLSITEMAPURL] = tbSiteUrl.Text;
                mySite.Properties.Update();
            }
            ShowData();
        }
    }
}
