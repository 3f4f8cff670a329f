/*
 * A timer job that writes or deletes the adapter's .browser file in the App_Browsers folder of
 * every IIS zone of its web application. The Installing flag, kept in the persisted Properties
 * bag, selects the branch. Installing reads an embedded .browser resource, puts the adapter's
 * assembly-qualified type name in place of a token, and writes the result per zone. Both branches
 * then refresh the timestamps of all .browser files in that folder. Errors are only traced, and
 * base.Execute always runs afterwards.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Weltevik.Moss2007.PublishingScheduleFieldControlAdapterSolution
{
    public class PublishingScheduleFieldControlAdapterJobDefinition : SPJobDefinition
    {
        /// <summary>
        /// Init gives every instance this Id, so the feature receiver can look the job up and
        /// replace it.
        /// </summary>
        public static Guid JobId = new Guid("{8CD2507D-2147-4721-814E-AEE9876BD56D}");

        /// <summary>
        /// Stored in Properties so the value set by the feature receiver is still there when the
        /// timer service later loads the job and runs Execute.
        /// </summary>
        public bool Installing
        {
            get
            {
                return ((bool)this.Properties["Installing"]);
            }
            set
            {
                this.Properties["Installing"] = value;
            }
        }

        public const string JobName = "PublishingScheduleFieldControlAdapterJobDefinition";
        private const string APPBROWSER_FOLDER = "App_Browsers";
        public void Init()
        {
            this.Id = JobId;
            this.Title = "PublishingScheduleFieldControlAdapter Job";
        }

        /// <summary>
        /// The parameterless constructor is used by SharePoint when it loads the persisted job;
        /// Init still assigns the fixed Id and title.
        /// </summary>
        public PublishingScheduleFieldControlAdapterJobDefinition()
        {
            this.Init();
        }

        public PublishingScheduleFieldControlAdapterJobDefinition(string jobName, SPService service, SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, SPJobLockType.None)
        {
            this.Init();
        }

        public PublishingScheduleFieldControlAdapterJobDefinition(string jobName, SPWebApplication webApplication)
            : base(jobName, webApplication, null, SPJobLockType.None)
        {
            this.Init();
        }

        /// <summary>
        /// Directory.GetFiles throws if the folder is absent, and that exception reaches the catch
        /// in Execute.
        /// </summary>
        private void TouchBrowserFiles(string path)
        {
            // Touch all browser files in the AppBrowser folder so IIS/ASP.NET detects the changed information
            string[] browserFiles = System.IO.Directory.GetFiles(path, "*.browser");
            for (int i = 0; i < browserFiles.Length; i++)
            {
                string browserFile = browserFiles[i];
                System.IO.File.SetLastWriteTime(browserFile, DateTime.Now);
            }
        }

        /// <summary>
        /// For a zone whose IIS root is C:\Sites\80 this gives C:\Sites\80\App_Browsers.
        /// </summary>
        private string ConstructAppBrowserPath(SPIisSettings settings)
        {
            string root = settings.Path.ToString();
            return System.IO.Path.Combine(root, APPBROWSER_FOLDER);
        }

        const string BROWSERFILENAME = "Weltevik.Moss2007.PublishingScheduleFieldControlAdapterSolution.browser";

        public override void Execute(Guid targetInstanceId)
        {
            SPWebApplication webApplication = this.WebApplication;

            try
            {
                // True writes the browser file into each zone; false deletes it.
                if (this.Installing)
                {
                    System.IO.Stream resourceStream = this.GetType().Assembly.GetManifestResourceStream("Weltevik.Moss2007.PublishingScheduleFieldControlAdapterSolution.FeatureCode.PublishingScheduleFieldControlAdapter.browser");

                    // GetManifestResourceStream returns null when no resource has that name, so a
                    // missing or renamed embedded file ends up here.
                    if (resourceStream == null || resourceStream.CanRead == false)
                    {
                        throw new Exception("Unable to read the resourcefile");
                    }

                    string content;
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(resourceStream))
                    {
                        content = reader.ReadToEnd();
                    }

                    // The token marks where the adapter type belongs in the resource text;
                    // replacing it with the assembly-qualified name lets ASP.NET load
                    // PublishingScheduleFieldControlAdapter from the deployed assembly.
                    content = content.Replace("{707D9AE2-D892-448f-8DC4-4BBC2C95770D}",
                        typeof(PublishingScheduleFieldControlAdapter).FullName + ", " + typeof(PublishingScheduleFieldControlAdapter).Assembly.FullName);

                    foreach (SPUrlZone key in webApplication.IisSettings.Keys)
                    {
                        SPIisSettings settings = webApplication.IisSettings[key];

                        string appBrowserPath = this.ConstructAppBrowserPath(settings);

                        string browserfile = System.IO.Path.Combine(appBrowserPath, BROWSERFILENAME);

                        // FileMode.Create overwrites any file left from an earlier activation.
                        using (System.IO.FileStream fileStream = new System.IO.FileStream(browserfile, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                        {
                            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(fileStream))
                            {
                                writer.Write(content);
                                writer.Flush();
                            }
                        }

                        // The newly written file is touched along with the others.
                        TouchBrowserFiles(appBrowserPath);
                    }
                }
                else
                {
                    foreach (SPUrlZone key in webApplication.IisSettings.Keys)
                    {
                        SPIisSettings settings = webApplication.IisSettings[key];

                        string appBrowser = this.ConstructAppBrowserPath(settings);

                        string browserFile = System.IO.Path.Combine(appBrowser, BROWSERFILENAME);
                        
                        // Skipping a missing file lets deactivation run when activation never
                        // wrote it, and the folder is still touched.
                        if (System.IO.File.Exists(browserFile) == true)
                        {
                            System.IO.File.Delete(browserFile);
                        }

                        TouchBrowserFiles(appBrowser);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining zones and is only written to trace output; the
                // exception is not rethrown.
                System.Diagnostics.Trace.WriteLine(string.Format("{1}: Error running the Job.\r\n{0}", ex.ToString(), GetType().FullName));
            }
            finally
            {
                // In finally so the base job logic runs whether or not the zones were updated.
                base.Execute(targetInstanceId);
            }
        }
    }
 
}
