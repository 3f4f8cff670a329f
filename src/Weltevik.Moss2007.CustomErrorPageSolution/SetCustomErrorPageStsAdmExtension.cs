/*
 * A stsadm command that writes the error page URL property onto the web addressed by the url
 * parameter. It returns 0 with "done" on success. A missing parameter or any exception returns -1,
 * with a message in output.
 */
using System;
using Microsoft.SharePoint.StsAdmin;
using Microsoft.SharePoint;
using System.Collections.Specialized;

namespace Weltevik.Moss2007.CustomErrorPageSolution
{
    public class SetCustomErrorPageStsAdmExtension : ISPStsadmCommand
    {
        public string GetHelpMessage(string command)
        {
            return "-url <url of web modify (rootweb or subweb)> -errorpageurl <url of the error page>";
        }

        /// <summary>
        /// The command name is ignored, so every name mapped to this class performs the same
        /// action.
        /// </summary>
        public int Run(string command, System.Collections.Specialized.StringDictionary keyValues, out string output)
        {
            return SetCustomErrorPage(keyValues, out output);
        }

        private int SetCustomErrorPage(StringDictionary keyValues, out string output)
        {
            output = "Something went wrong!";

            if (!keyValues.ContainsKey("url"))
            {
                output = "The 'url' parameter was not specified.";
                return -1;
            }

            string strCurrentSub = keyValues["url"];

            if (!keyValues.ContainsKey("errorpageurl"))
            {
                output = GetHelpMessage("") + "\r\nThe 'errorpageurl' parameter was not specified.";
                return -1;
            }

            string strErrorPageUrl = keyValues["errorpageurl"];

            try
            {
                using (SPSite currSite = new SPSite(strCurrentSub))
                {
                    // OpenWeb() without arguments opens the web the url points to, whether it is
                    // the root web or a subweb. Both objects are disposed when the using blocks
                    // end.
                    using (SPWeb web = currSite.OpenWeb())
                    {
                        // The value is stored as given, so this command cannot remove the key to
                        // restore inheritance.
                        CustomErrorPageHelper.SetCustomErrorPageUrl(web, strErrorPageUrl);
                    }
                }

                output = "done";
            }
            catch (Exception ex)
            {
                output = ex.Message;
                return -1;
            }

            return 0;
        }
    }
}
