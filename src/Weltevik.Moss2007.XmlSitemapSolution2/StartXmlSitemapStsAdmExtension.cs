/*
 * Adds an stsadm command that queues a one-off run of the sitemap timer job for the web
 * application holding the given site. The job is registered under the normal job name with a
 * "_now" suffix, so it does not replace the daily job the feature receiver creates. The feature's
 * deactivation deletes this job too.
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
    public class StartXmlSitemapStsAdmExtension : ISPStsadmCommand
    {
        #region ISPStsadmCommand Members

        string ISPStsadmCommand.GetHelpMessage(string command)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("-url <site>");
            return sb.ToString();
        }

        int ISPStsadmCommand.Run(string command, StringDictionary keyValues, out string output)
        {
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
                        SPWebApplication webapp = mySite.WebApplication;

                        // Any earlier on-demand job in the web application is deleted first, so
                        // only one job with this name is registered.
                        foreach (SPJobDefinition job in webapp.JobDefinitions)
                        {
                            if (job.Name == XmlSitemapJobDefinition2.JobName + "_now")
                                job.Delete();
                        }

                        XmlSitemapJobDefinition2 xmlSitemapjob = new XmlSitemapJobDefinition2(webapp);
                        // The constructor sets Name to JobName, and the suffix turns it into the
                        // on-demand name matched above.
                        xmlSitemapjob.Name += "_now";
                        // A one-time schedule at the current time makes the timer service run the
                        // job once, as soon as it picks it up.
                        SPOneTimeSchedule schedule = new SPOneTimeSchedule(DateTime.Now);
                        xmlSitemapjob.Schedule = schedule;
                        xmlSitemapjob.Update();
                    }
                }
                catch (Exception e)
                {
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
