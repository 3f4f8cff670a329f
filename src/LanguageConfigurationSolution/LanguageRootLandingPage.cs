using System;
using System.Linq;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Publishing;

using System.Globalization;
using System.Web;

namespace LanguageConfigurationSolution
{
    /// <summary>
    /// Layouts page reachable without sign-in that sends visitors of the site root to a language
    /// subweb. Fallback order: cookie, browser languages, DEFAULTSUBWEBPROPERTYNAME on the root,
    /// first LanguageSubWeb subweb with the root's language, then the first subweb.
    /// </summary>
    public class RootLandingPage : UnsecuredLayoutsPageBase
    {
        /// <summary>
        /// Separates a language tag from its weight in Accept-Language, as in "fr-CA;q=0.7".
        /// </summary>
        private const string QualityValuePrefix = ";q=";

        /// <summary>
        /// This SPWeb property can point to a URL of a SubWeb that should be the default site.
        /// </summary>
        public const string DEFAULTSUBWEBPROPERTYNAME = "LanguageConfigurationDefaultSubWeb";

        /// <summary>
        /// The cookie that holds the URL for a default SubSite.
        /// </summary>
        public const string DEFAULTSUBWEBCOOKIENAME = "DefaultLanguageSubWeb";

        /// <summary>
        /// This method will create a redirect statement. It sets some HTTP-headers so that the Google search engine 
        /// will understand that the page is redirected, and that it should index that site as the one you get when you enter the targetUrl.
        /// </summary>
        /// <param name="targetUrl">String with the URL that the pages must resolve to after a redirect.</param>
        private void Redirect(string targetUrl)
        {
            // UserAgent is null when the header is absent; coalescing keeps Contains from
            // throwing, and lowercasing makes the match case-insensitive.
            string userAgent = (System.Web.HttpContext.Current.Request.UserAgent ?? string.Empty).ToLowerInvariant();
            // Only these two clients take the SPUtility path; every other agent, search bots
            // included, gets the permanent redirect below.
            if (userAgent.Contains("infopath") || userAgent.Contains("frontpage"))
                // using SPUtility.Redirect causes the InfoPath Client (and maybe others?) to receive a 302 redirect.
                // The Google search bot would take the target URL of the redirect as the actual URL for the site and index the site with
                // the URL of the targetUrl.
                // To counter act this, the code sends another set of headers to make Google understand that the site is a moved permanently site.
                SPUtility.Redirect(targetUrl, SPRedirectFlags.Default, this.Context);
            else
            {
                // Location and status are set without ending the response, so the rest of the page
                // lifecycle still runs.
                System.Web.HttpContext.Current.Response.AddHeader("Location", targetUrl);
                System.Web.HttpContext.Current.Response.StatusCode = 301;
                System.Web.HttpContext.Current.Response.Status = "301 Moved Permanently";
            }
        }

        /// <summary>
        /// This method will handle the redirect to the SubWeb (or a Page within the subweb if its a Publishing site)
        /// </summary>
        /// <param name="web">The SPWeb of the SubWeb</param>
        /// <returns>The relative url of the subWeb or page opened as the welcome page, if no subweb was defined as the defaulr or welcome page.</returns>
        private string GetSubWebUrl(SPWeb web)
        {
            // For a publishing web the visitor lands on its welcome page rather than the web root;
            // without a default page it falls back to the publishing web's URL.
            if (PublishingWeb.IsPublishingWeb(web))
            {
                PublishingWeb publishingWeb = PublishingWeb.GetPublishingWeb(web);
                if (publishingWeb.DefaultPage != null)
                {
                    return publishingWeb.DefaultPage.ServerRelativeUrl;
                }
                else
                {
                    return publishingWeb.Url;
                }
            }
            else
            {
                return web.ServerRelativeUrl;
            }
        }

        /// <summary>
        /// This will determine the target URL based on cookie, language, DEFAULTSUBWEBPROPERTYNAME property set on root, first sub site containing .LanguageSubWeb property and first subsite.
        /// </summary>
        /// <param name="site">SPSite</param>
        /// <returns>String representing a URL without the server or host name, that is relative to the current StartFromHostPath or the server relative URL of the site.</returns>
        private string GetRedirectTargetUrl(SPSite site)
        {
            //Try and get the redirect cookie
            try
            {
                // This cookie is written by LanguageSwitchBase.JumpLanguage under the literal
                // "DefaultLanguageSubWeb"; the two names must stay equal. It holds a subweb Name.
                HttpCookie prefferedSubWebCookie = this.Page.Request.Cookies[DEFAULTSUBWEBCOOKIENAME];
                if (prefferedSubWebCookie != null)
                {
                    // A cookie naming no existing subweb falls through to the language checks; any
                    // exception is logged and also falls through.
                    using (SPWeb web = site.RootWeb.Webs[prefferedSubWebCookie.Value])
                    {
                        if (web != null && web.Exists)
                        {
                            return GetSubWebUrl(web);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged under the application pool identity, since the requesting user may lack
                // rights to write to the event log.
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    System.Diagnostics.EventLog.WriteEntry(this.GetType().FullName, "Unable to retrieve SubWeb from cookie\r\n" + ex.ToString(), System.Diagnostics.EventLogEntryType.Warning);
                });
            }

            //First try and use prefered user UI culture
            foreach (string userLanguage in GetUserLanguages() ?? new string[0])
            {
                // Languages are tried in header order. A tag CultureInfo rejects, or any other
                // error, skips to the next language through the empty catch.
                try
                {
                    // A regional tag matches by language only: "en-US" gives
                    // TwoLetterISOLanguageName "en".
                    CultureInfo ci = new CultureInfo(userLanguage);

                    try
                    {
                        // First choice is a subweb whose URL name equals the code, e.g. /en, and
                        // which carries LanguageSubWeb.
                        using (SPWeb web = site.RootWeb.Webs[ci.TwoLetterISOLanguageName])
                        {
                            if (web != null && web.Exists && web.Properties.ContainsKey("LanguageSubWeb"))
                                return GetSubWebUrl(web);
                        }
                    }
                    catch { }

                    // Otherwise any LanguageSubWeb subweb whose locale has the same language
                    // matches, whatever its name. Each web is disposed by the using, also on an
                    // early return.
                    foreach (SPWeb web in site.RootWeb.Webs)
                    using (web)
                    {
                        if (web.Properties.ContainsKey("LanguageSubWeb"))
                        {
                            if (web.Locale.TwoLetterISOLanguageName == ci.TwoLetterISOLanguageName)
                            {

                                if (PublishingWeb.IsPublishingWeb(web))
                                {
                                    PublishingWeb publishingWeb = PublishingWeb.GetPublishingWeb(web);
                                    //We need to redirect to the page in this case
                                    if (publishingWeb.DefaultPage != null)
                                    {
                                        return publishingWeb.DefaultPage.ServerRelativeUrl;
                                    }
                                    else
                                    {
                                        return publishingWeb.Url;
                                    }
                                }
                                else
                                {
                                    return web.ServerRelativeUrl;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            try
            {
                // A matching browser language wins over this root property. A name that cannot be
                // opened falls through via the empty catch.
                string defaultWebProperty = site.RootWeb.Properties[DEFAULTSUBWEBPROPERTYNAME];
                if (!String.IsNullOrEmpty(defaultWebProperty))
                {

                    using (SPWeb web = site.RootWeb.Webs[defaultWebProperty])
                    {
                        return GetSubWebUrl(web);
                    }
                }
            }
            catch { }

            //If the culture was not present, find the first sub web with the LanguageSubWeb property set
            try
            {
                // Fallback for browsers with no matching language: the first LanguageSubWeb subweb
                // sharing the root web's language.
                foreach (SPWeb web in site.RootWeb.Webs)
                using (web)
                {
                    if (web.Properties.ContainsKey("LanguageSubWeb"))
                    {
                        if (web.Locale.TwoLetterISOLanguageName == site.RootWeb.Locale.TwoLetterISOLanguageName)
                        {
                            return GetSubWebUrl(web);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    System.Diagnostics.EventLog.WriteEntry(this.GetType().FullName, ex.ToString(), System.Diagnostics.EventLogEntryType.Warning);
                });
            }
            
            //If that is no available, and we have sub web, then redirect to the first sub web
            if (site.RootWeb.Webs.Count > 0)
            {
                string redirectTarget = null;
                // The first subweb by index, with no LanguageSubWeb check.
                using (SPWeb firstWeb = site.RootWeb.Webs[0])
                {
                    redirectTarget = firstWeb.ServerRelativeUrl;
                }
                return redirectTarget;
            }

            // Null only when the root has no subwebs; OnLoad then shows a message.
            return null;
        }

        /// <summary>
        /// This method will generate a list of languages in the order of preference that the user has specified.
        /// The format of the list is "[tag];q=;[tag];q=#;[tag];[tag];q=#", where [tag] is the RFC 1766 compliant language code and # is
        /// is the preference order from 0.0 to 1.0. The [tag] without the q= value is the most preferable culture, and then they are ordered after
        /// the lowest q value.
        /// </summary>
        /// <returns>String[] of language names. The names do not include the preference order in the list.</returns>
        private string[] GetUserLanguages()
        {

            // Null when the request has no Accept-Language header; the caller substitutes an empty
            // array.
            string[] acceptLanguages = this.Page.Request.UserLanguages;

            if (null != acceptLanguages)
            {

                int q = -1;

                for (int i = 0; i < acceptLanguages.Length; i++)
                {

                    // "fr-CA;q=0.7" becomes "fr-CA". Weights are dropped, not used for sorting, so
                    // the order stays as the client sent it. With q > 0, an entry starting with
                    // ";q=" is left unchanged.
                    q = acceptLanguages[i].IndexOf(QualityValuePrefix, StringComparison.Ordinal);

                    if (q > 0)
                    {
                        acceptLanguages[i] = acceptLanguages[i].Substring(0, q);
                    }
                }
            }
            return acceptLanguages;
        }

        protected override void OnLoad(EventArgs e)
        {
            try
            {
                // Runs elevated so anonymous visitors can enumerate subwebs and read their
                // properties. The SPSite is reopened inside the delegate, because objects from
                // SPContext keep the caller's rights.
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {

                    using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                    {
                        string targetUrl = this.GetRedirectTargetUrl(site);

                        if (!String.IsNullOrEmpty(targetUrl))
                        {
                            Redirect(targetUrl);
                        }
                        else
                        {
                            // Webs[0] throws when there are no subwebs; the catch then renders a
                            // notice instead of redirecting.
                            try
                            {
                                using (SPWeb firstWeb = site.RootWeb.Webs[0])
                                {
                                    Redirect(firstWeb.ServerRelativeUrl);
                                }
                            }
                            catch
                            {
                                Label label = new Label();
                                label.Text = "No redirect for the language could take place";
                                this.Controls.Add(label);

                                System.Diagnostics.EventLog.WriteEntry(this.GetType().FullName, "No redirect for the language could take place", System.Diagnostics.EventLogEntryType.Warning);
                            }
                        }
                    }
                });

            }
            catch (Exception ex)
            {
                // Failures outside the inner handlers are logged as errors and the page renders
                // without a redirect.
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    System.Diagnostics.EventLog.WriteEntry(this.GetType().FullName, ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                });

            }
        }


    }
}
