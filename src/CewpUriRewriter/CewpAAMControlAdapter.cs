/*
 * Rewrites a control's rendered HTML so that href and src attributes pointing at one of the web
 * application's alternate access mapping URLs become server-relative paths. Render captures the
 * base output as a string, gets the mapped URLs from GetAlternateUrls and runs one regex
 * replacement per URL. GetAlternateUrls keeps that list in the ASP.NET application cache, shared
 * by all requests in the application domain.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.Adapters;
using System.Web.Caching;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using System.Security.Permissions;
using System.Security;
using System.Security.Policy;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace CewpUriRewriter
{
    public class CewpAAMControlAdapter : ControlAdapter
    {
        string ALTERNATEURLSCACHEKEY = "AlternateUrls";
        /// <summary>
        /// Cache entries use an absolute expiry 12 hours after being added, so changes to the
        /// mappings are not picked up before the entry expires or is evicted.
        /// </summary>
        TimeSpan ALTERNATEURLSCACHETIMESPAN = new TimeSpan(12, 0, 0);

        protected override void Render(HtmlTextWriter writer)
        {
            // get control as text
            StringBuilder builder = new StringBuilder();
            // The base control renders into this in-memory writer rather than the real response,
            // so its markup can be edited before anything is sent.
            HtmlTextWriter stringWriter = new HtmlTextWriter(new StringWriter(builder));
            base.Render(stringWriter);
            string html = builder.ToString();

            // find alternate access mapping urls within output and replace with relative equivalents
            List<Uri> alternateUrls = this.GetAlternateUrls();
            foreach (Uri alternateUrl in alternateUrls)
            {
                Regex regex = new Regex("((?:href|src)=\")" + alternateUrl.ToString() + "([^\"]+\")");
                html = regex.Replace(html, "$1/$2");
            }

            // write new control output
            writer.Write(html);
        }

        List<Uri> GetAlternateUrls()
        {
            List<Uri> alternateUrls = (List<Uri>)HttpContext.Current.Cache[ALTERNATEURLSCACHEKEY];

            // On a cache miss the list is rebuilt from the web application that serves the current
            // request URL.
            if (alternateUrls == null)
            {
                alternateUrls = new List<Uri>();
                SPWebApplication webApplication = SPWebApplication.Lookup(HttpContext.Current.Request.Url);
                foreach (SPAlternateUrl alternateUrl in webApplication.AlternateUrls)
                    alternateUrls.Add(alternateUrl.Uri);

                // Cache.Add keeps an existing entry if a parallel request stored one first, so
                // concurrent misses do not overwrite each other.
                HttpContext.Current.Cache.Add(ALTERNATEURLSCACHEKEY, alternateUrls, null,
                   DateTime.Now.Add(ALTERNATEURLSCACHETIMESPAN), System.Web.Caching.Cache.NoSlidingExpiration,
                   System.Web.Caching.CacheItemPriority.Normal, null);
            }

            return alternateUrls;
        }
    }
}
