using System;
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
using Microsoft.SharePoint.Navigation;
using System.Web.UI.HtmlControls;


namespace LanguageConfigurationSolution.LanguageSwitch
{
    /// <summary>
    /// A language switch which is bound to the SPWebs instead of 
    /// Term Store entries.
    /// This way you don't have to configure the Managed Metadata
    /// service to use it.
    /// </summary>
    public class WSSLanguageSwitch : LanguageSwitchBase
    {
        /// <summary>
        /// Create the switch entry for a web, unless the web is matched
        /// by one of the suppress entries.
        /// </summary>
        /// <param name="web"></param>
        private void CreateLanguageSwitch(SPWeb web,ref int count)
        {
            // The first SuppressWeb entry that matches hides the web. An entry parsed as
            // HtmlGenericControl throws, because it was declared without runat="server".
            bool suppress = false;
            foreach (object sup in Suppress)
            {
                if (sup is SuppressWeb)
                {
                    SuppressWeb s = (SuppressWeb)sup;
                    if(s.Match(web)){suppress=true;break;}
                        
                }
                else if (sup is HtmlGenericControl)
                {
                    throw new System.Exception("Place runat=\"server\"");
                }
            }

            if (!suppress)
            {

                // count holds only the webs already shown. So the header goes before the first
                // shown web and a separator before each later one, and suppressed webs add
                // neither.
                if (count == 0)
                {
                    if (HeaderTemplate != null)
                        HeaderTemplate.InstantiateIn(this);
                }

                if (count > 0)
                {
                    if (SeperatorTemplate != null)
                        SeperatorTemplate.InstantiateIn(this);
                }

                LanguageSwitchContainer container = new LanguageSwitchContainer(this, web,null);

                //current layout
                if (CurrentTemplate != null &&
                    SPContext.Current.Web.ID.Equals(web.ID))
                {
                    CurrentTemplate.InstantiateIn(container);
               }
                else
                {
                    //normal display layout
                    if (LanguageTemplate != null)
                        LanguageTemplate.InstantiateIn(container);
                }

                Controls.Add(container);
                DataBind();

                //This count is used to seperate the items with the seperator.
                //the total count is after the loop
                count++;

            }
            else
                web.Dispose();
        }

        /// <summary>
        /// Create switches for subwebs
        /// </summary>
        protected override void CreateLanguageSwitches()
        {
            SPSite site = SPContext.Current.Site;
            int count = 0;
            // Only direct subwebs of the root web are listed.
            foreach (SPWeb web in site.RootWeb.Webs)
            {
                CreateLanguageSwitch(web,ref count);
            }

            // When no subwebs exist or every one was suppressed, the empty template is shown
            // instead of the footer.
            if (count > 0)
            {
                if (FooterTemplate != null)
                    FooterTemplate.InstantiateIn(this);
            }
            else 
            {
                if (EmptyTemplate != null)
                    EmptyTemplate.InstantiateIn(this);
            }
        }
    }
}
