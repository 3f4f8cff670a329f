/*
 * Stores the custom error page URL as a property on a SharePoint web. A key that is absent means
 * "inherit", while an empty string means "disabled". The recursive lookup climbs ParentWeb until
 * some web has the key. Because any present key stops the climb, an empty value on a subweb hides
 * a URL set on its parent.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Weltevik.Moss2007.CustomErrorPageSolution
{
    public abstract class CustomErrorPageHelper
    {
        public const string CUSTOMERRORPAGEURL = "CustomErrorPageUrl";
        

        private static string GetWebPropertyRecursive(SPWeb web, string propertyname)
        {
            while (web != null)
            {
                if (web.Properties.ContainsKey(propertyname))
                {
                    return web.Properties[propertyname];
                }

                web = web.ParentWeb;
            }

            return null;
        }

        public static string GetCustomErrorPageUrl(SPWeb web, bool recursive)
        {
            if (recursive)
            {
                return GetWebPropertyRecursive(web, CUSTOMERRORPAGEURL);
            }
            else
            {
                // If the key is absent, the StringDictionary-based property bag returns null.
                return web.Properties[CUSTOMERRORPAGEURL];
            }
        }

        public static void SetCustomErrorPageUrl(SPWeb web, string url)
        {
            if (url == null)
            {
                // Passing null removes the key, so this web inherits its parent's value again.
                web.Properties.Remove(CUSTOMERRORPAGEURL);
            }
            else
            {
                web.Properties[CUSTOMERRORPAGEURL] = url;
            }

            // Without Update, the change stays only in this SPWeb object and is not persisted.
            web.Properties.Update();
        }
    }
}
