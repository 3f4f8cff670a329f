/*
 * Hides its rendered output from crawlers. Render skips base.Render when OnlyMossSearch is true
 * and the request user agent equals the search gatherer's UserAgent registry value, or when it is
 * false and ASP.NET's browser capabilities mark the request as a crawler; otherwise the control
 * and its children render as usual.
 */
using System;
using System.Web;
using System.Web.UI;
using Microsoft.Win32;
using Microsoft.SharePoint;

namespace Weltevik.Moss2007.SearchEnhancements
{
   /// <summary>
   /// This control is actually a part of the Changegathereruseragentfeaturereceiver
   /// but is integrated into this solution until it is ready for delivery.
   /// </summary>
   public class NoIndex : Control
   {
      /// <summary>
      /// Shared by all instances. It stays null while the registry key or value is missing, so the
      /// registry is read again on the next call.
      /// </summary>
      static string MossCrawlerUserAgent = null;
      public NoIndex()
      {
         OnlyMossSearch = true;
      }
      bool onlymosssearch;
      public bool OnlyMossSearch {
         get { return onlymosssearch; }
         set { onlymosssearch = value; }
      }

      protected bool IsMossCrawler(HttpRequest request)
      {
         if (MossCrawlerUserAgent==null)
         {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
               RegistryKey gatheringmanagement = Registry.LocalMachine.OpenSubKey(
                                                "SOFTWARE\\Microsoft\\Office Server\\12.0\\Search\\Global\\Gathering Manager");
               if (gatheringmanagement != null)
               {
                  MossCrawlerUserAgent = (string)gatheringmanagement.GetValue("UserAgent");
               }
            });
         }
         if (!String.IsNullOrEmpty(MossCrawlerUserAgent)){
            // Whole-string, case-insensitive match: a user agent that merely contains the registry
            // value is not treated as the crawler.
            if (String.Equals(request.UserAgent, MossCrawlerUserAgent, StringComparison.InvariantCultureIgnoreCase))
            {
               return true;
            }
         }
         return false;
      }

      protected override void Render(HtmlTextWriter writer)
      {
         // With no current HTTP context the control always renders.
         if (HttpContext.Current != null){
            if (!OnlyMossSearch && HttpContext.Current.Request.Browser.Crawler 
               || OnlyMossSearch && IsMossCrawler(HttpContext.Current.Request)){
               return;
            }
         }
         base.Render(writer);
      }
   }
}
