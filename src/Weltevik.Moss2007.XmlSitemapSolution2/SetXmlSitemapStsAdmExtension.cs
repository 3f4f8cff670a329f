/*
 * Adds an stsadm command that sets the sitemap switch and host properties on a site collection's
 * root web from the command line instead of the settings page. Run opens the site given by -url,
 * applies the flags in order and saves the property bag once. The timer job reads these same keys.
 */
using System;
using System.Text;
using System.Collections.Specialized;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.StsAdmin;

namespace Weltevik.Moss2007.XmlSitemapSolution2
{
    public class SetXmlSitemapStsAdmExtension : ISPStsadmCommand
    {
        #region ISPStsadmCommand Members

        string ISPStsadmCommand.GetHelpMessage(string command)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("-url <site> [-disable] [-enable] [-host <hostname url>]");
            return sb.ToString();
        }

        int ISPStsadmCommand.Run(string command, StringDictionary keyValues, out string output)
        {
            // Without -url no site is opened and nothing changes; -1 tells stsadm the command
            // failed.
            if (!keyValues.ContainsKey("url"))
            {
                output = "The \"url\" parameter was not specified.";
                return -1;
            }
            else
            {
                try
                {
                    string urlToApply = keyValues["url"];
                    using (SPSite mySite = new SPSite(urlToApply))
                    {
                        if (keyValues.ContainsKey("disable"))
                        {
                            mySite.RootWeb.Properties[ManageXmlSitemap.XMLSITEMAPENABLED] = bool.FalseString;
                        }
                        // The enable check runs after disable, so passing both flags leaves the
                        // value True.
                        if (keyValues.ContainsKey("enable"))
                        {
                            mySite.RootWeb.Properties[ManageXmlSitemap.XMLSITEMAPENABLED] = bool.TrueString;
                        }
                        if (keyValues.ContainsKey("host"))
                        {
                            // The host is stored exactly as given, with no check that it is a URL;
                            // every loc in the generated files starts with it.
                            mySite.RootWeb.Properties[ManageXmlSitemap.XMLSITEMAPURL] = keyValues["host"];
                        }
                        mySite.RootWeb.Properties.Update();
                    }
                }
                catch (Exception e)
                {
                    // Any failure, such as a URL that does not resolve to a site, is returned as
                    // text with the exception details instead of being thrown.
                    output = "Error!\r\n" + e.ToString();
                    return -1;
                }
                output = "Done.";
                return 0;
            }
        }

        #endregion
    }
}
