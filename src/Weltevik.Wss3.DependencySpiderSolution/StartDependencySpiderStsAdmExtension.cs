/*
 * An stsadm command that queues a one-time run of the dependency spider job, right away, for the
 * web application that owns the site collection at the given URL. It returns -1 with a message
 * when "url" is missing or any exception occurs, otherwise 0 and "Done.". Any earlier "_now" job
 * is deleted first, so only one is pending.
 */
using System;
using System.Text;
using System.Collections.Specialized;
using Microsoft.SharePoint.StsAdmin;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Weltevik.Wss3.DependencySpiderSolution
{
  public class StartDependencySpiderStsAdmExtension : ISPStsadmCommand
  {
    #region ISPStsadmCommand members

    string ISPStsadmCommand.GetHelpMessage(string command)
    {
      var message = new StringBuilder();
      message.Append("-url <site>");

      return message.ToString();
    }

    int ISPStsadmCommand.Run(string command, StringDictionary keyValues, out string output)
    {
      if (!keyValues.ContainsKey("url"))
      {
        output = "The \"url\" parameter was not specified.";
        return -1;
      }
      try
      {
        var url = keyValues["url"];

        // The SPSite is disposed when the block ends; the job only needs its web application.
        using (var sitecollection = new SPSite(url))
        {
          var webapplication = sitecollection.WebApplication;

          foreach (SPJobDefinition job in webapplication.JobDefinitions)
          {
            if (job.Name == DependencySpiderJobDefinition.JobName + "_now")
              job.Delete();
          }

          var job_i = new DependencySpiderJobDefinition(webapplication);
          // The "_now" suffix keeps this job apart from the daily job, which the feature receiver
          // deletes and recreates by the plain name.
          job_i.Name += "_now";
          // A one-time schedule at the current time makes the timer service run the job as soon as
          // it picks it up.
          job_i.Schedule = new SPOneTimeSchedule(DateTime.Now);
          job_i.Update();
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

    #endregion
  }
}
