/*
 * Runs once as a timer job for a web application and either installs or removes a page adapter
 * registration in every IIS zone of that application. With Installing true, it copies
 * Microsoft.SharePoint.ApplicationPages.Administration.dll from each zone's _app_bin into its bin
 * folder. It then fills an embedded .browser template with the assembly-qualified name of
 * JobEditControlAdapter and writes the result to the zone's App_Browsers folder. With Installing
 * false, it deletes both of these files. After each zone's App_Browsers folder changes, every
 * .browser file in it is touched. The feature receiver sets Installing and a one-time schedule
 * before Update, so the flag travels in the persisted Properties bag.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Diagnostics;
using System.IO;

namespace Weltevik.Moss2007.TimerJobServerSelectorSolution
{
    public class JobEditControlAdapterJobDefinition : SPJobDefinition
    {
        /// <summary>
        /// Kept in the persisted Properties bag so the value survives until the timer service runs
        /// the job. Reading it before any value has been set throws, because the cast unboxes a
        /// missing entry.
        /// </summary>
        public bool Installing
        {
            get { return (bool)Properties["Installing"]; }
            set { Properties["Installing"] = value; }
        }

        /// <summary>
        /// Shared with the feature receiver, which deletes every job with this name before it
        /// schedules a new one.
        /// </summary>
        public const string JobName = "JobEditControlAdapterJob";
        private const string BROWSERFILENAME = "WebPartZonWeltevik.Moss2007.JobEditControlAdaptereAdapter.browser";
        const string APPBROWSER_FOLDER = "App_Browsers";

        public JobEditControlAdapterJobDefinition()
        { }

        public JobEditControlAdapterJobDefinition(string jobName, SPService service, SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, SPJobLockType.None)
        { }

        public JobEditControlAdapterJobDefinition(string jobName, SPWebApplication webApplication)
            : base(jobName, webApplication, null, SPJobLockType.None)
        {
            Title = "JobEditControlAdapter Job";
        }

        /// <summary>
        /// Sets the last write time of every .browser file in the folder to now, so ASP.NET sees a
        /// change in App_Browsers and rebuilds its browser definitions. The folder must exist,
        /// otherwise Directory.GetFiles throws.
        /// </summary>
        private void TouchBrowserFiles(string path)
        {
            string[] browserfiles = Directory.GetFiles(path, "*.browser");
            foreach (string file in browserfiles)
            {
                File.SetLastWriteTime(file, DateTime.Now);
            }
        }

        /// <summary>
        /// Appends App_Browsers to the zone's IIS directory; for example,
        /// C:\Inetpub\wwwroot\wss\VirtualDirectories\80 becomes
        /// C:\Inetpub\wwwroot\wss\VirtualDirectories\80\App_Browsers.
        /// </summary>
        private string ConstructAppBrowserPath(SPIisSettings settings)
        {
            string virtualPath = settings.Path.ToString();
            string iisWebPath = Path.Combine(virtualPath, APPBROWSER_FOLDER);
            return iisWebPath;
        }

        public override void Execute(Guid targetInstanceId)
        {
            try
            {
                SPWebApplication webApplication = this.WebApplication;
                if (Installing)
                {
                    foreach (KeyValuePair<SPUrlZone, SPIisSettings> isettings in webApplication.IisSettings)
                    {
                        // Force copying new version
                        string fileName = @"Microsoft.SharePoint.ApplicationPages.Administration.dll";
                        string sourceFilePath = Path.Combine(isettings.Value.Path.FullName, "_app_bin");
                        string targetFilePath = Path.Combine(isettings.Value.Path.FullName, "bin");
                        // Overwrite is true, so an older copy in bin is replaced. A missing source
                        // file in _app_bin makes File.Copy throw, and the whole job fails before
                        // any browser file is written.
                        File.Copy(Path.Combine(sourceFilePath, fileName), Path.Combine(targetFilePath, fileName), true);
                    }

                    Stream resourceStream = this.GetType().Assembly.GetManifestResourceStream("Weltevik.Moss2007.TimerJobServerSelectorSolution.FeatureCode.Weltevik.Moss2007.JobEditControlAdapter.browser");
                    // The resource name must match the embedded file's namespace-qualified name
                    // exactly; otherwise the stream is null and the job stops here.
                    if (resourceStream == null || !resourceStream.CanRead)
                    {
                        throw new Exception("Unable to read the resourcefile");
                    }
                    string content;
                    using (StreamReader reader = new StreamReader(resourceStream))
                    {
                        content = reader.ReadToEnd();
                    }

                    // Replaces the placeholder token in the template with text of the form
                    // "namespace.JobEditControlAdapter, assembly full name", so ASP.NET can
                    // resolve the adapter type from this assembly.
                    content = content.Replace("{707D9AE2-D892-448f-8DC4-4BBC2C95770D}", typeof(JobEditControlAdapter).FullName + ", " + typeof(JobEditControlAdapter).Assembly.FullName);

                    foreach (SPUrlZone urlZone in webApplication.IisSettings.Keys)
                    {
                        // Write the browser file to the App_Browsers folder of the zone
                        SPIisSettings spIisSettings = webApplication.IisSettings[urlZone];
                        string iisWebPath = ConstructAppBrowserPath(spIisSettings);

                        string iisWebApplicationFile = Path.Combine(iisWebPath, BROWSERFILENAME);
                        Trace.WriteLine(string.Format("{1}: Writing the file \"{0}\"", iisWebApplicationFile, GetType().FullName));
                        // FileMode.Create truncates an existing file, so rerunning the install job
                        // rewrites the same file instead of appending to it.
                        using (FileStream fs = new FileStream(iisWebApplicationFile, FileMode.Create, FileAccess.Write))
                        {
                            using (StreamWriter sw = new StreamWriter(fs))
                            {
                                sw.Write(content);
                                sw.Flush();
                            }
                        }
                        // Touches every .browser file in this zone's folder, not only the one just
                        // written.
                        TouchBrowserFiles(iisWebPath);
                    }
                }
                else
                {
                    foreach (KeyValuePair<SPUrlZone, SPIisSettings> isettings in webApplication.IisSettings)
                    {
                        // Remove the copied assembly
                        string fileName = @"Microsoft.SharePoint.ApplicationPages.Administration.dll";
                        string targetFilePath = Path.Combine(isettings.Value.Path.FullName, "bin");
                        // File.Delete does not throw when the file is already absent, so a zone
                        // without the copied assembly is passed over. A missing bin folder still
                        // throws.
                        File.Delete(Path.Combine(targetFilePath, fileName));
                    }

                    foreach (SPUrlZone urlZone in webApplication.IisSettings.Keys)
                    {
                        // Delete the browser file from the App_Browsers folder of the zone
                        SPIisSettings spIisSettings = webApplication.IisSettings[urlZone];
                        string iisWebPath = ConstructAppBrowserPath(spIisSettings);

                        string iisWebApplicationFile = Path.Combine(iisWebPath, BROWSERFILENAME);
                        // The existence check only decides which trace message is written.
                        if (File.Exists(iisWebApplicationFile))
                        {
                            Trace.WriteLine(string.Format("{1}: Removing the file \"{0}\"", iisWebApplicationFile, GetType().FullName));
                            File.Delete(iisWebApplicationFile);
                        }
                        else
                        {
                            Trace.WriteLine(string.Format("{1}: File \"{0}\" is not present, thus not deleted.", iisWebApplicationFile, GetType().FullName));
                        }
                        // Touching the remaining .browser files makes ASP.NET rebuild its
                        // definitions without the removed adapter mapping.
                        TouchBrowserFiles(iisWebPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("{1}: Error running the Job.\r\n{0}", ex.ToString(), GetType().FullName));
                // Rethrowing lets the timer service record the run as failed. In that case
                // base.Execute is skipped, so it runs only after a successful pass.
                throw;
            }
            base.Execute(targetInstanceId);
        }

    }
}
