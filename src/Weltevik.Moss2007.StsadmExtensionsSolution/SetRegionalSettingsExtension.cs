/*
 * Implements an stsadm command, setregionalsettings, that sets one locale on the web at a URL and
 * on every web below it. Run routes the command name to SetRegionalSettings, which checks the url
 * and locale keys, builds a specific culture and, under elevated privileges, opens the web and
 * hands it to the recursive SetRegionalSettingsOnWeb. The recursion counts changed webs in
 * updatecount, which SetRegionalSettings reads afterwards to warn when nothing needed changing.
 * Returns 0 on success, -1 on missing keys or a caught exception.
 */
using System;
using System.Security.Principal;
using Microsoft.SharePoint.StsAdmin;
using System.Collections.Specialized;
using Microsoft.SharePoint;
using System.Globalization;

namespace Weltevik.Moss2007.StsadmExtensionsSolution
{
    public class SetRegionalSettingsExtension : ISPStsadmCommand
    {
        /// <summary>
        /// Incremented once per web whose locale was changed; zero after a run means every visited
        /// web already had the locale.
        /// </summary>
        int updatecount = 0;

        public string GetHelpMessage(string command)
        {
            return "-url <url of web modify (rootweb or subweb)> -locale <locale to be set (nl-NL)>";
        }

        public int Run(string command, StringDictionary keyValues, out string output)
        {
            command = command.ToLowerInvariant();

            switch (command)
            {
                case "setregionalsettings":
                    return SetRegionalSettings(keyValues, out output);
                default:
                    throw new InvalidOperationException();
            }
        }

        private void SetRegionalSettingsOnWeb(SPWeb web, CultureInfo locale)
        {
            // Webs already on the locale are left unchanged, but their subwebs are still visited
            // below.
            if (!web.Locale.Equals(locale))
            {
                System.Console.WriteLine(string.Format("setting {0} locale to {1}", web.Url, locale.DisplayName));
                web.Locale = locale;
                web.Update();
                updatecount++;
            }

            foreach (SPWeb subweb in web.Webs)
            {
                SetRegionalSettingsOnWeb(subweb, locale);
                // Each subweb from web.Webs is disposed once its whole subtree is done; the
                // starting web is disposed by the caller's using block.
                subweb.Dispose();
            }
        }

        private int SetRegionalSettings(StringDictionary keyValues, out string output)
        {
            output = "Something went wrong!";

            if (!keyValues.ContainsKey("url"))
            {
                output = GetHelpMessage("") + "\r\nThe 'url' parameter was not specified.";
                return -1;
            }

            string url = keyValues["url"];

            if (!keyValues.ContainsKey("locale"))
            {
                output = GetHelpMessage("") + "\r\nThe 'locale' parameter was not specified.";
                return -1;
            }

            // CreateSpecificCulture turns a neutral name into a specific culture, for example nl
            // gives nl-NL; it runs outside the try, so an unknown name throws out of this method.
            CultureInfo locale = CultureInfo.CreateSpecificCulture(keyValues["locale"]);

            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite siteCollection = new SPSite(url))
                    {
                        using (SPWeb web = siteCollection.OpenWeb())
                        {
                            SetRegionalSettingsOnWeb(web, locale);
                        }
                    }
                });
                output = "done";

                if (updatecount == 0)
                {
                    System.Console.WriteLine("Warning: The locale was already set correctly on the webs. So no updates were needed");
                }

                return 0;

            }
            catch (Exception e)
            {
                output = e.Message;
            }

            return -1;
        }
    }
}
