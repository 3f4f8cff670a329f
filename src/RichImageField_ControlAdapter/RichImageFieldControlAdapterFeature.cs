/*
 * Registers and removes a control adapter for RichImageField in every IIS zone of the web
 * application that owns a site-scoped feature. On activation, each zone gets three steps: a copy
 * of the module defining RichImageField in its bin folder, a .browser file built from an embedded
 * resource that names RichImageFieldControlAdapter, and a touch of all its .browser files.
 * Deactivation deletes that .browser file per zone and touches the remaining ones. Both handlers
 * return at once when the feature's parent is not an SPSite.
 */
using System;
using System.Resources;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.Adapters;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Publishing.WebControls;



namespace RichImageField_ControlAdapter
{
    class RichImageFieldControlAdapterFeature : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPSite site = properties.Feature.Parent as SPSite;
           
            if (site == null)
                return;

            SPWebApplication webAppWhereFeatureActivated = site.WebApplication;

            //Performing file operations for every zone.
            foreach (SPUrlZone zone in webAppWhereFeatureActivated.IisSettings.Keys)
            {
                // Each zone has its own IIS settings and physical path, so every file step runs
                // once per zone.
                SPIisSettings spIisSetting = webAppWhereFeatureActivated.IisSettings[zone];

                //copy assemblies to the bin folder
                try
                {
                   Type controlType = typeof(RichImageField);
                   // The target keeps only the module's file name, placed under the zone's bin
                   // folder.
                   FileInfo fi = new FileInfo(controlType.Module.FullyQualifiedName);
                   File.Copy(controlType.Module.FullyQualifiedName, spIisSetting.Path + @"\bin\" + fi.Name);
                }catch (Exception ex)
                {
                    // File.Copy does not overwrite, so on later activations the copy throws. The
                    // failure is only traced and the .browser step still runs.
                    Trace.WriteLine("Failed to copy Microsoft.SharePoint.Publishing.dll to the webapplication' bin folder\r\n" + ex.ToString());
                }

                var webAppFilePath = spIisSetting.Path.ToString();
                var browserFilesPath = Path.Combine(webAppFilePath, "App_Browsers");
                // FileMode.Create replaces any earlier copy of the file, but the App_Browsers
                // folder must already exist or this throws.
                FileStream fs = new FileStream(Path.Combine(browserFilesPath, "RichImageFieldControlAdapter.browser"), FileMode.Create, FileAccess.Write);

                StreamWriter sw = new StreamWriter(fs);
                // The name must match the embedded resource exactly; if it does not, the stream is
                // null and the StreamReader constructor throws.
                System.IO.Stream controlAdapterStream = this.GetType().Assembly.GetManifestResourceStream("RichImageField_ControlAdapter.FeatureCode.RichImageFieldControlAdapter.browser");

                StreamReader resourceReader = new StreamReader(controlAdapterStream);
                string content = resourceReader.ReadToEnd();
                // Every occurrence of the GUID token becomes the adapter's assembly-qualified
                // name, the type's full name plus ", " plus the assembly's full name, so ASP.NET
                // can load the adapter type.
                content = content.Replace("{6F1D68EA-D81F-4fb4-B360-16D1B0BB879F}", typeof(RichImageFieldControlAdapter).FullName + ", " + typeof(RichImageFieldControlAdapter).Assembly.FullName);
                sw.Write(content);
                sw.Flush();
                sw.Close();
                resourceReader.Close();

                // Touch .browser files.
                string[] files = System.IO.Directory.GetFiles(browserFilesPath, "*.browser");
                // Updating the timestamps makes ASP.NET detect a change in App_Browsers and
                // rebuild its browser definitions.
                foreach (string filename in files)
                    System.IO.File.SetLastWriteTime(filename, DateTime.Now);

            }
        }
        /// <summary>
        /// Undoes only the .browser step. The assembly copied into bin is left in place.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPSite site = properties.Feature.Parent as SPSite;
                        
            if (site == null)
                return;
            
            SPWebApplication webAppWhereFeatureActivated = site.WebApplication;
            
            //Performing file operations for every zone of the web application.
            foreach (SPUrlZone zone in webAppWhereFeatureActivated.IisSettings.Keys)
            {
                SPIisSettings spIisSetting = webAppWhereFeatureActivated.IisSettings[zone];
                var webAppFilePath = spIisSetting.Path.ToString();
                var browserFilesPath = Path.Combine(webAppFilePath, "App_Browsers");
                // Remove file if it exists.
                if (File.Exists(Path.Combine(browserFilesPath, "RichImageFieldControlAdapter.browser")))
                {
                    // The existence check keeps deactivation from failing when activation never
                    // wrote the file for this zone.
                    File.Delete(Path.Combine(browserFilesPath, "RichImageFieldControlAdapter.browser"));
                }
                // Touch .browser files.
                string[] files = System.IO.Directory.GetFiles(browserFilesPath, "*.browser");
                foreach (string filename in files)
                    System.IO.File.SetLastWriteTime(filename, DateTime.Now);
            }
            
        }

        /// <summary>
        /// Nothing is needed at install or uninstall, because all work happens at activation and
        /// deactivation.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }


        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
