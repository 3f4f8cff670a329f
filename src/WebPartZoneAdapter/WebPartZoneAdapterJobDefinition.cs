/*
 * A timer job goes through every IIS zone of its web application and either writes or deletes a
 * .browser file in that zone's App_Browsers folder. It then refreshes the timestamps of all
 * .browser files there. The Installing flag, saved with the job by the feature receiver, decides
 * which of the two happens. Writing reads an embedded resource and substitutes the adapter type's
 * name and assembly full name for a fixed GUID string. Log entries go to the Windows event log,
 * and a failure is logged and then rethrown.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Diagnostics;
using Microsoft.SharePoint.WebPartPages;
using System.IO;

namespace WebPartZoneAdapter
{
  public class WebPartZoneAdapterJobDefinition : SPJobDefinition
  {
    /// <summary>
    /// Both feature callbacks create the job under this name.
    /// </summary>
    public const string JobName = "WebPartZoneAdapterJob";
    private const string BROWSERFILENAME = "WebPartZoneAdapter.browser";
    private const string APPBROWSER_FOLDER = "App_Browsers";

    /// <summary>
    /// The value is kept in the Properties bag so it survives Update and is present when the timer
    /// service runs the job. Reading it before it has ever been set unboxes null and throws.
    /// </summary>
    public bool Installing
    {
      get { return (bool) Properties["Installing"]; }
      set { Properties["Installing"] = value; }
    }

    public WebPartZoneAdapterJobDefinition()
      : base()
    {
    }

    public WebPartZoneAdapterJobDefinition(string jobName, SPService service, SPServer server, SPJobLockType targetType)
      : base(jobName, service, server, SPJobLockType.None)
    {
    }

    /// <summary>
    /// This constructor, used by the feature receiver, binds the job to one web application with no
    /// server and no job lock.
    /// </summary>
    public WebPartZoneAdapterJobDefinition(string jobName, SPWebApplication webApplication)
      : base(jobName, webApplication, null, SPJobLockType.None)
    {
      Title = "WebPartZoneAdapter Job";
    }

    /// <summary>
    /// Every .browser file in the folder gets a new write time, not only the one just written. This
    /// way the folder still shows a change after a delete. A missing folder makes GetFiles throw,
    /// which goes to the outer catch.
    /// </summary>
    private void TouchBrowserFiles(string path)
    {
      string[] files = Directory.GetFiles(path, "*.browser");
      foreach (string file in files)
      {
        File.SetLastWriteTime(file, DateTime.Now);
      }
    }

    /// <summary>
    /// The folder is derived from the zone's IIS site root; for example, a root of
    /// C:\inetpub\wwwroot\wss\VirtualDirectories\80 gives ...\80\App_Browsers.
    /// </summary>
    private string ConstructAppBrowserPath(SPIisSettings settings)
    {
      string root = settings.Path.ToString();
      return Path.Combine(root, APPBROWSER_FOLDER);
    }

    public override void Execute(Guid targetInstanceId)
    {
      try
      {
        SPWebApplication webApplication = WebApplication;
        if (this.Installing)
        {
          // Embedded resource names are the default namespace plus the folder plus the file name,
          // so this looks for the file under the FeatureCode folder. A missing resource returns
          // null and makes the next check throw.
          var stream =
            GetType().Assembly.GetManifestResourceStream(
              "WebPartZoneAdapter.FeatureCode." + BROWSERFILENAME);
          if ((stream == null) || (!stream.CanRead))
            throw new Exception("Unable to read the resourcefile");
          StreamReader sr = new StreamReader(stream);
          string content = sr.ReadToEnd();
          // Every occurrence of the GUID string becomes, for example,
          // WebPartZoneAdapter.WebPartZone_Adapter, followed by the assembly's full name with its
          // version, culture and public key token.
          content = content.Replace("{707D9AE2-D892-448f-8DC4-4BBC2C95770D}",
                                    typeof (WebPartZone_Adapter).FullName + ", " +
                                    typeof (WebPartZone_Adapter).Assembly.FullName);

          // Each zone, such as Default or Intranet, has its own IIS site and folder, so one file
          // is written per zone.
          foreach (SPUrlZone zone in webApplication.IisSettings.Keys)
          {
            //zone == type of IIS website configured
            SPIisSettings settings = webApplication.IisSettings[zone];

            //Construct App_Browsers path
            var browserFilePath = ConstructAppBrowserPath(settings);

            string fullfilename = Path.Combine(browserFilePath, BROWSERFILENAME);
            // Only the event log write runs elevated; the file operations below run under the
            // job's own account.
            SPSecurity.RunWithElevatedPrivileges(delegate
                                                   {
                                                     EventLog.WriteEntry(GetType().FullName,
                                                                         String.Format("Writing the file \"{0}\"",
                                                                                       fullfilename), 
                                                                                       EventLogEntryType.Information);
                                                   });
            // FileMode.Create overwrites any existing file, so running activation again replaces
            // the file instead of failing.
            using (FileStream outputStream = new FileStream(fullfilename, FileMode.Create, FileAccess.Write))
            {
              using (StreamWriter writer = new StreamWriter(outputStream))
              {
                writer.Write(content);
                writer.Flush();
              }
            }
            //Touch the App_Browsers files so they get picked up again
            TouchBrowserFiles(browserFilePath);
          }
        }
        else
        {
          foreach (SPUrlZone zone in webApplication.IisSettings.Keys)
          {
            SPIisSettings settings = webApplication.IisSettings[zone];

            //Construct App_Browsers path
            var browserFilePath = ConstructAppBrowserPath(settings);

            string fullfilename = Path.Combine(browserFilePath, BROWSERFILENAME);
            // A missing file is only logged, so deactivation still goes on to the other zones.
            if (File.Exists(fullfilename))
            {
              SPSecurity.RunWithElevatedPrivileges(delegate
              {
                EventLog.WriteEntry(GetType().FullName,
                                    String.Format("Removing the file \"{0}\"", fullfilename),
                                    EventLogEntryType.Information);
              });

              File.Delete(fullfilename);
            }
            else
            {
              SPSecurity.RunWithElevatedPrivileges(delegate
              {
                EventLog.WriteEntry(GetType().FullName,
                                    String.Format("File \"{0}\" is not present, thus not deleted.", fullfilename),
                                    EventLogEntryType.Information);
              });
            }
            //Touch the App_Browsers files so they get picked up again
            TouchBrowserFiles(browserFilePath);
          }
        }
      }
      catch (Exception ex)
      {
        SPSecurity.RunWithElevatedPrivileges(delegate
                                               {
                                                 EventLog.WriteEntry(GetType().FullName,
                                                                     String.Format(
                                                                       "Error running the Job.\r\n{0}",
                                                                       ex.ToString()),
                                                                     EventLogEntryType.Error);
                                               });
        // After logging, the exception still reaches the timer service, and base.Execute is
        // skipped.
        throw;
      }
      base.Execute(targetInstanceId);
    }
  }
}
