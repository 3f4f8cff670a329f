using Microsoft.SharePoint.StsAdmin;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using System.Collections.Specialized;
using System;

namespace QuickDeployEnhancements
{
    /// <summary>
    /// One stsadm command class serves both quickdeployproperty and quickdeployproperty2 through
    /// the same handler.
    /// </summary>
    public class QuickDeployProperty : ISPStsadmCommand
    {
        private const string QUICKDEPLOYJOBS = "quickdeployjobs";

        public string GetHelpMessage(string command)
        {
            return "-url <full url to a site in SharePoint>\r\n-clear (flag to clear the property)";
        }

        public int Run(string command, StringDictionary keyValues, out string output)
        {
            // The command name is compared in lower case. Any other name throws
            // InvalidOperationException.
            command = command.ToLowerInvariant();
            output = null;

            switch (command)
            {
                case "quickdeployproperty":
                case "quickdeployproperty2":
                    return DoQuickDeployProperty(keyValues, out output);
            }

            throw new InvalidOperationException();
        }

        private int DoQuickDeployProperty(StringDictionary keyValues, out string output)
        {
            // Get the url of the site
            if (!keyValues.ContainsKey("url"))
            {
                throw new InvalidOperationException("The url parameter was not specified.");
            }
            string url = keyValues["url"];

            try
            {
                using (SPSite site = new SPSite(url))
                {
                    using (SPWeb web = site.RootWeb)
                    {
                        // When the property is absent nothing is changed, even if -clear is given.
                        if (web.Properties.ContainsKey(QUICKDEPLOYJOBS))
                        {
                            output = string.Format("Current:\r\n{0}", web.Properties[QUICKDEPLOYJOBS]);
                            if (keyValues.ContainsKey("clear"))
                            {
                                // The current value was already written to the output, so it is
                                // still reported after clearing.
                                web.Properties[QUICKDEPLOYJOBS] = null;
                                web.Properties.Update();
                                output += "\r\n\r\nCleared! Don't forget to re-apply the Quick Deploy Settings for this Site Collection.";
                            }
                        }
                        else
                            output = "The property is not present in this Site Collection";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the property update, is reported as a url error that
                // carries the inner message.
                throw new InvalidOperationException("Error retrieving url '" + url + "'.  Please check the format of your url, and ensure that the site exists.  Details: " + ex.Message);
            }
            return 0;
        }
    }
}
