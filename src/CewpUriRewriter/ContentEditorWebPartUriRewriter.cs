/*
 * A feature receiver that registers CewpAAMControlAdapter through an ASP.NET .browser file. On
 * activation it writes that file into the App_Browsers folder of each IIS zone of the web
 * application that owns the site collection. On deactivation it deletes the file again. After
 * either change it updates the timestamps of every .browser file in that folder. The file's
 * contents come from a resource embedded in this assembly.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.Adapters;
using System.Web.Caching;
using System.IO;
using System.Security.Permissions;
using System.Security;
using System.Security.Policy;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace CewpUriRewriter
{
    public class ContentEditorWebPartUriRewriter : SPFeatureReceiver
    {
        /// <summary>
        /// This name is used for the file written to App_Browsers and also makes up the suffix of
        /// the embedded resource name.
        /// </summary>
        const string CEWPURIREWRITERBROWSERFILENAME = "CEWPUriRewriter.browser";

        public override void FeatureActivated(SPFeatureReceiverProperties properties) {
            // Only a site collection parent is handled; for any other feature scope the cast gives
            // null and nothing is changed.
            SPSite site = properties.Feature.Parent as SPSite;
            if (site == null)
                return;

            SPWebApplication webApplication = site.WebApplication;
            // Each zone (default, intranet, internet and so on) can have its own IIS site and
            // physical folder, so each one needs its own copy of the file.
            foreach (SPUrlZone urlZone in webApplication.IisSettings.Keys) {
                SPIisSettings settings = webApplication.IisSettings[urlZone];
                string webPath = settings.Path.ToString();
                string browserPath = Path.Combine(webPath, "App_Browsers");

                // FileMode.Create overwrites an existing file, so activating the feature again
                // replaces the earlier copy instead of failing.
                using (FileStream outStream = new FileStream(Path.Combine(browserPath, CEWPURIREWRITERBROWSERFILENAME), FileMode.Create, FileAccess.Write))
                using (StreamWriter writer = new StreamWriter(outStream))
                using (Stream stream = GetType().Assembly.GetManifestResourceStream("CewpUriRewriter.FeatureCode." + CEWPURIREWRITERBROWSERFILENAME))
                using (StreamReader reader = new StreamReader(stream)) {
                    String fileText = reader.ReadToEnd();
                    // The template carries a placeholder token, which is replaced with the
                    // adapter's assembly-qualified type name so ASP.NET can load the adapter from
                    // this assembly.
                    fileText = fileText.Replace("{707D9AE2-D892-448f-8DC4-4BBC2C95770D}", typeof(CewpAAMControlAdapter).FullName + ", " + typeof(CewpAAMControlAdapter).Assembly.FullName);
                    writer.Write(fileText);
                    writer.Flush();
                    writer.Close();
                    reader.Close();
                }

                // touch all other browser files so that they are refreshed with new entries
                String[] browserFiles = Directory.GetFiles(browserPath, "*.browser");
                for (int i = 0; i < browserFiles.Length; i++) {
                    String browserFile = browserFiles[i];
                    File.SetLastWriteTime(browserFile, DateTime.Now);
                }
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties) {
            SPSite site = properties.Feature.Parent as SPSite;
            if (site == null)
                return;

            SPWebApplication webApplication = site.WebApplication;
            foreach (SPUrlZone urlZone in webApplication.IisSettings.Keys) {
                SPIisSettings settings = webApplication.IisSettings[urlZone];
                string webPath = settings.Path.ToString();
                string browserPath = Path.Combine(webPath, "App_Browsers");

                // The existence check lets deactivation run without error on zones where the file
                // was never written.
                if (File.Exists(Path.Combine(browserPath, CEWPURIREWRITERBROWSERFILENAME)))
                    File.Delete(Path.Combine(browserPath, CEWPURIREWRITERBROWSERFILENAME));

                // touch all other browser files so that they are refreshed with new entries
                String[] browserFiles = Directory.GetFiles(browserPath, "*.browser");
                for (int i = 0; i < browserFiles.Length; i++) {
                    String browserFile = browserFiles[i];
                    File.SetLastWriteTime(browserFile, DateTime.Now);
                }
            }
        }

        /// <summary>
        /// Installation and uninstalling change no files; all work happens when the feature is
        /// activated or deactivated on a site collection.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties) {

        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties) {

        }
    }
}
