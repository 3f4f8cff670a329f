/*
 * Installs and removes a browser-definition file that attaches a control adapter to the page
 * viewer web part, and supplies that adapter. Activation on a site collection writes the file from
 * an embedded resource into the App_Browsers folder of every IIS zone of the web application. The
 * resource's placeholder token is swapped for the adapter's assembly-qualified name first.
 * Deactivation deletes the file, and both paths touch every .browser file. The adapter captures
 * the web part's normal HTML and swaps its UserGeneric div for a plain link to the content URL.
 */
using System;
using System.IO;
using System.Security.Permissions;
using System.Web.UI;
using System.Web;
using System.Web.Configuration;
using System.Web.UI.Adapters;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using System.Text.RegularExpressions;

namespace Weltevik.Wss3.PageViewerWebPartNoFrames 
{
    class PageViewerWebPartAdapterFeature : SPFeatureReceiver
    {
      public override void FeatureActivated (SPFeatureReceiverProperties properties)
      {
         // Only site-collection scope is handled; any other parent returns without touching the
         // disk.
         SPSite site = properties.Feature.Parent as SPSite;
         if (site == null)
            return;

         SPWebApplication webApp = site.WebApplication;
         // Each zone can map to its own IIS directory, so the file is written once per zone.
         foreach (SPUrlZone zone in webApp.IisSettings.Keys)
         {
            SPIisSettings iisSettings = webApp.IisSettings[zone];
            string webAppDir = iisSettings.Path.ToString();
            string appBrowsersDir = Path.Combine(webAppDir, "App_Browsers");
            // FileMode.Create overwrites a file left by an earlier activation.
            FileStream fileStream = new FileStream(Path.Combine(appBrowsersDir, @"PageViewerWebPartAdapter.browser"), FileMode.Create, FileAccess.Write);
            StreamWriter strWriter = new StreamWriter(fileStream);
            Stream resourceStream = GetType().Assembly.GetManifestResourceStream("Weltevik.Wss3.PageViewerWebPartNoFrames.FeatureCode.PageViewerWebPartAdapter.browser");
            StreamReader resourceReader = new StreamReader(resourceStream);
            string content = resourceReader.ReadToEnd();
            // The replacement has the form "Namespace.Type, AssemblyFullName", which ASP.NET needs
            // to load the adapter type from the browser file.
            content = content.Replace(@"{707D9AE2-D892-448f-8DC4-4BBC2C95770D}",
               typeof(PageViewerWebPart_Adapter).FullName + ", " + typeof(PageViewerWebPart_Adapter).Assembly.FullName);
            strWriter.Write(content);
            strWriter.Flush();
            strWriter.Close();
            resourceReader.Close();
            
            // Touch all browser files in order to refresh the asp.net browser capabilities cache. 
            string[] browserFiles = Directory.GetFiles(appBrowsersDir, @"*.browser");
            for (int i = 0; i < browserFiles.Length; i++)
            {
               string s = browserFiles[i];
               File.SetLastWriteTime(s, DateTime.Now);
            }
         }
      }

      public override void FeatureDeactivating (SPFeatureReceiverProperties properties)
      {
         SPSite site = properties.Feature.Parent as SPSite;
         if (site == null)
            return;

         SPWebApplication webApp = site.WebApplication;
         foreach (SPUrlZone zone in webApp.IisSettings.Keys)
         {
            SPIisSettings iisSettings = webApp.IisSettings[zone];
            string webAppDir = iisSettings.Path.ToString();
            string appBrowsersDir = Path.Combine(webAppDir, "App_Browsers");

            // The file is deleted only if it exists, and the touch loop below still runs either
            // way.
            if (File.Exists(Path.Combine(appBrowsersDir, "PageViewerWebPartAdapter.browser")))
               File.Delete(Path.Combine(appBrowsersDir, "PageViewerWebPartAdapter.browser"));

            // Touch all browser files in order to refresh the asp.net browser capabilities cache. 
            string[] browserFiles = Directory.GetFiles(appBrowsersDir, @"*.browser");
            for (int i = 0; i < browserFiles.Length; i++)
            {
                string s = browserFiles[i];
                File.SetLastWriteTime(s, DateTime.Now);
            }
         }
      }

      /// <summary>
      /// Install and uninstall need no work, because the file system changes happen only on
      /// activation and deactivation.
      /// </summary>
      public override void FeatureInstalled(SPFeatureReceiverProperties properties)
      {
      }

      public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
      {
      }
   }

   public class PageViewerWebPart_Adapter: System.Web.UI.Adapters.ControlAdapter
   {

      protected override void Render(HtmlTextWriter writer)
      {
         bool designMode = false;
         PageViewerWebPart pvwp = this.Control as PageViewerWebPart;
         if (pvwp != null)
         {
            SPWebPartManager spManager = (SPWebPartManager)WebPartManager.GetCurrentWebPartManager(pvwp.Page);
            designMode = spManager.GetDisplayMode().AllowPageDesign;
         }

         //Render out to a string writer so we can play with it.
         System.IO.StringWriter sw = new System.IO.StringWriter();
         HtmlTextWriter htw = new HtmlTextWriter(sw);
         // The base render writes the web part's usual markup into the string buffer instead of
         // the response.
         base.Render(htw);
         string html = sw.GetStringBuilder().ToString();


         // Without RegexOptions.Singleline the dot does not cross line breaks, so a div whose body
         // spans lines is left as it is. The greedy group runs to the last closing div on the same
         // line, and if nothing matches the HTML passes through unchanged.
         string RxPattern = @"<div class=""UserGeneric""[^>]*>(.*)?</div>";
         string newContent;

         // Encoding the link and title keeps quotes and angle brackets in them from breaking the
         // markup.
         newContent = "<div class=\"PVWFallback\"><a href=\"" + HttpUtility.HtmlAttributeEncode(pvwp.ContentLink) + "\">" + HttpContext.Current.Server.HtmlEncode(pvwp.Title) +"</a></div>";
         html = System.Text.RegularExpressions.Regex.Replace(html, RxPattern, newContent);
         writer.Write(html);
       }
   }
}
