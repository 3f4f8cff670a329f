using System;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.Win32;

namespace Weltevik.Moss2007.SearchEnhancements
{
   /// <summary>
   /// This Featurereceiver makes it possible to index Microsoft SharePoint Content
   /// based on a robot based gatherer. This is needed since Sharepoint 2007 uses a
   /// crawler based gatherer. This means the content whichs i gathered based on the useragent
   /// Microsoft SharePoint Server Crawler. By adding ' Crawler' to this useragent string
   /// this useragent is matched as a robot gatherer. The robot gatherer makes it possible
   /// for ASP.NET 2.0 to recognize the gatherer as a robot. This makes it possible for ASP.NET
   /// 2.0 to do better filtering on ViewState and PostBacks to improve perfromance for robots.
   /// ASP.NET 2.0 considerably improves performance for robots/crawlers - conserving both memory
   /// space and processing time that's otherwise wasted on parsing and validating the post data.
   /// This helps both the robot and application operate more smoothly.
   /// 
   /// How to activate this FeatureReceiver:
   /// 
   /// 1. Deploy the Weltevik.Moss2007.SearchEnhancements.wsp
   /// 2. Install the feature to a central administration webapplication
   /// 3. Run the MOSS search workflow
   /// 4. Check the event log and confirm the change
   /// 
   /// Have fun optimizing your MOSS Search Crawl and Sharepoint 2007
   /// </summary>

   // http://www.microsoft.com/technet/prodtechnol/sppt/reskit/c2387073x.mspx
   // http://archive.msdn.microsoft.com/KB554837/Release/ProjectReleases.aspx?ReleaseId=322
   // http://msdn.microsoft.com/msdnmag/issues/04/03/ASPRobots/default.aspx
   public class ChangeGathererUserAgentFeatureReceiver : SPFeatureReceiver
   {
      const string ROBOTUSERAGENT = "MS Search 5.0 Robot";
      /// <summary>
      /// The crawler string starts with the robot string, so a check for the robot string alone
      /// also matches an already changed value.
      /// </summary>
      const string CRAWLERUSERAGENT = "MS Search 5.0 Robot Crawler";

      private string GathererUserAgent
      {
         get
         {
            // Stays null when the registry key or its UserAgent value is missing. Both feature
            // events then skip all work without logging.
            string useragent=null;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
               RegistryKey gatheringmanagement = Registry.LocalMachine.OpenSubKey(
                                                "SOFTWARE\\Microsoft\\Office Server\\12.0\\Search\\Global\\Gathering Manager");
               if (gatheringmanagement!=null){
                  // The cast throws if the registry value is not a string type.
                  useragent = (string)gatheringmanagement.GetValue("UserAgent");
                  gatheringmanagement.Close();
               }

            });
            return useragent;
         }
         set
         {
            // When the key is missing the write is skipped silently, so the event log entry still
            // reports a change.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
               RegistryKey gatheringmanagement = Registry.LocalMachine.OpenSubKey(
                                                 "SOFTWARE\\Microsoft\\Office Server\\12.0\\Search\\Global\\Gathering Manager", true);
               if (gatheringmanagement!=null){
                  gatheringmanagement.SetValue("UserAgent", value);
                  gatheringmanagement.Close();
               }
            });
         }
      }

      public override void FeatureActivated(SPFeatureReceiverProperties properties)
      {
         SPSecurity.RunWithElevatedPrivileges(delegate()
         {
            string useragent = GathererUserAgent;
            if (useragent != null)
            {
               // This must be tested before the robot string. Otherwise an already changed value
               // would be rewritten to "MS Search 5.0 Robot Crawler Crawler" on every activation.
               if (useragent.Contains(CRAWLERUSERAGENT)){
                  EventLog.WriteEntry(GetType().FullName, 
                        String.Format("The current UserAgent string ({0}) is already changed to be recognized by ASP.NET as Crawler/Robot.", useragent), 
                        EventLogEntryType.Information);
               }else if (useragent.Contains(ROBOTUSERAGENT)){
                  // Replace changes every occurrence. For example, "X MS Search 5.0 Robot" becomes
                  // "X MS Search 5.0 Robot Crawler".
                  string newuseragent = useragent.Replace(ROBOTUSERAGENT, CRAWLERUSERAGENT);
                    // The entry is written before the registry update, so it is logged even if the
                    // write then fails.
                    EventLog.WriteEntry(GetType().FullName, 
                        String.Format("The current UserAgent string ({0}) is being changed to ({1})", useragent, newuseragent),
                        EventLogEntryType.Information);
                  GathererUserAgent = newuseragent;
               }else{
                  // Throwing here makes the feature activation fail and leaves the registry value
                  // untouched.
                  throw new Exception(
                        String.Format("The current UserAgent string ({0}) is not recognized. This feature expect a substring of \"{1}\".", 
                        useragent, ROBOTUSERAGENT));
               }
            }
         });
      }
      public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
      {
         SPSecurity.RunWithElevatedPrivileges(delegate()
         {
            string useragent = GathererUserAgent;
            if (useragent != null)
            {
               // Only the crawler form is reverted. Any other value, including an unrecognized
               // one, is left as it is.
               if (useragent.Contains(CRAWLERUSERAGENT)){
                  // The reverse of activation: "X MS Search 5.0 Robot Crawler" becomes "X MS
                  // Search 5.0 Robot".
                  string newuseragent = useragent.Replace(CRAWLERUSERAGENT, ROBOTUSERAGENT);
                  EventLog.WriteEntry(GetType().FullName, 
                        String.Format("The current UserAgent string ({0}) is being changed to ({1})", useragent, newuseragent),
                        EventLogEntryType.Information);
                  GathererUserAgent = newuseragent;
               }
            }
         });
      }
      public override void FeatureInstalled(SPFeatureReceiverProperties properties)
      {
      }
      public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
      {
      }
   }
}
