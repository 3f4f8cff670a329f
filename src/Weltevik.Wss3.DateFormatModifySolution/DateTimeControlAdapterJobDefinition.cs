/*
 * Timer job that installs or removes DateTimeControlAdapter.browser in the App_Browsers folder of
 * each IIS zone of its web application. With Installing true, it reads an embedded resource, swaps
 * a fixed token for the adapter's assembly-qualified type name and writes the result into each
 * zone. With Installing false, it deletes that file wherever it exists. Both paths then reset the
 * write time of every .browser file in the folder. Any exception is written to trace and not
 * rethrown.
 */
using System;
using Microsoft.SharePoint.Administration;
using System.IO;

namespace Weltevik.Wss3.DateFormatModifySolution
{
    public class DateTimeControlAdapterJobDefinition : SPJobDefinition
    {
        public const string JobName = "DateTimeControlAdapterJob";
        private const string BROWSERFILENAME = "DateTimeControlAdapter.browser";
        private const string APPBROWSER_FOLDER = "App_Browsers";

        public bool Installing
        {
            // The flag lives in the persisted Properties hashtable, so the value set by the
            // feature receiver is still there when the timer service runs the job.
            get { return (bool)Properties["Installing"]; }
            set { Properties["Installing"] = value; }
        }

        /// <summary>
        /// A parameterless constructor is required so SharePoint can rebuild the persisted job
        /// object.
        /// </summary>
        public DateTimeControlAdapterJobDefinition()
            : base()
        {
        }
        public DateTimeControlAdapterJobDefinition(string jobName, SPService service, SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, SPJobLockType.None)
        { }
        /// <summary>
        /// With SPJobLockType.None, the timer service runs the job on every server, so each
        /// server's local App_Browsers folder gets updated.
        /// </summary>
        public DateTimeControlAdapterJobDefinition(string jobName, SPWebApplication webApplication)
            : base(jobName, webApplication, null, SPJobLockType.None)
        {
            Title = "DateTimeControlAdapter Job";
        }

        private void TouchBrowserFiles(string path)
        {
            string[] browserFiles = Directory.GetFiles(path, "*.browser");
            foreach (string browserFile in browserFiles)
            {
                // Changing the write time makes ASP.NET see a change in App_Browsers and rebuild
                // its browser definitions, so the new or removed mapping takes effect.
                File.SetLastWriteTime(browserFile, DateTime.Now);
            }
        }

        private string ConstructAppBrowserPath(SPIisSettings settings)
        {
            // settings.Path is the zone's IIS root directory, so the result is that directory plus
            // App_Browsers.
            string path = settings.Path.ToString();
            string appBrowserPath = Path.Combine(path, APPBROWSER_FOLDER);
            return appBrowserPath;
        }
        public override void Execute(Guid targetInstanceId)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("{0}: Execute - start", GetType().FullName));
            try
            {
                SPWebApplication webApp = WebApplication;
                if (Installing)
                {
                    // Append the extra mappings
                    Stream fileStream = GetType().Assembly.GetManifestResourceStream("Weltevik.Wss3.DateFormatModifySolution.FeatureCode.DateTimeControlAdapter.browser");
                    if (fileStream == null || !fileStream.CanRead)
                    {
                        throw new Exception("Unable to read the resourcefile");
                    }
                    StreamReader reader = new StreamReader(fileStream);
                    string content = reader.ReadToEnd();
                    // The token inside the resource text becomes
                    // "Namespace.DateTimeControlAdapter, AssemblyFullName", which lets ASP.NET
                    // load the adapter type from this assembly.
                    content = content.Replace("{0D9D13A3-1146-4fcb-8C04-C9C163A3F4E4}", typeof(DateTimeControlAdapter).FullName + ", " + typeof(DateTimeControlAdapter).Assembly.FullName);
                    foreach (SPUrlZone zone in webApp.IisSettings.Keys)
                    {
                        SPIisSettings settings = webApp.IisSettings[zone];
                        string appBrowserPath = ConstructAppBrowserPath(settings);
                        string filename = Path.Combine(appBrowserPath, BROWSERFILENAME);
                        System.Diagnostics.Trace.WriteLine(string.Format("{0}: Writing the file \"{1}\"", GetType().FullName, filename));
                        // FileMode.Create overwrites an existing file, so running the job again
                        // replaces the content instead of appending to it.
                        using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
                        using (StreamWriter sw = new StreamWriter(fs))
                        {
                            sw.Write(content);
                            sw.Flush();
                        }
                        // Touch the files
                        TouchBrowserFiles(appBrowserPath);
                    }
                }
                else
                {
                    foreach (SPUrlZone zone in webApp.IisSettings.Keys)
                    {
                        SPIisSettings settings = webApp.IisSettings[zone];
                        // Remove the file
                        string appBrowserPath = ConstructAppBrowserPath(settings);
                        string filename = Path.Combine(appBrowserPath, BROWSERFILENAME);
                        // A missing file is only logged, so removal still succeeds on a zone that
                        // never had the file.
                        if (File.Exists(filename))
                        {
                            System.Diagnostics.Trace.WriteLine(string.Format("{0}: Removing the file \"{1}\"", GetType().FullName, filename));
                            File.Delete(filename);
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine(string.Format("{0}: File \"{1}\" is not present, thus not deleted.", GetType().FullName, filename));
                        }
                        // Touch the files
                        TouchBrowserFiles(appBrowserPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Because the exception is only traced, a failure on one zone stops the remaining
                // zones without marking the job as failed.
                System.Diagnostics.Trace.WriteLine(string.Format("{0}: Error!\r\n{1}", GetType().FullName, ex.ToString()));
            }
            // This runs whether or not the try block succeeded.
            base.Execute(targetInstanceId);
            System.Diagnostics.Trace.WriteLine(string.Format("{0}: Execute - end", GetType().FullName));
        }
    }
}
