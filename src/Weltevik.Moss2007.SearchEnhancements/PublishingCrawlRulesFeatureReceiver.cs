using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Office.Server.Search.Administration;

namespace Weltevik.Moss2007.SearchEnhancements
{
   /// <summary>
   /// This Featurereceiver makes it possible to create crawl rules to
   /// the SharePoint Server Search Content Access and crawl Microsoft
   /// SharePoint Publishing Infrastructure content types.
   /// 
   /// Check the readme.txt file for the list of crawl rules added by
   /// this feature.
   /// 
   /// How to activate this FeatureReceiver:
   /// 
   /// 1. Deploy the Weltevik.Moss2007.SearchEnhancements.wsp
   /// 2. Install the feature to a central administration webapplication
   /// 3. Check the readme.txt
   /// </summary>
   public class PublishingCrawlRulesFeatureReceiver : SPFeatureReceiver
   {
      /// <summary>
      /// Each path is added as an exclusion rule, and the wildcards match any protocol and host.
      /// </summary>
      string[] rulepaths = new string[]{
         "*://*webfldr.aspx",
         "*://*mod-view.aspx*",
         "*://*my-sub.aspx*",
         "*://*allitems.aspx*",
         "*://*allforms.aspx*",
         "*://*/lists/*",
         "*://*DispForm.aspx*"
      };

      private void AddCrawlRule(Content content, string rulepath)
      {
         // Repeated activation adds no duplicates. An existing rule with the same path is left
         // unchanged, whatever its type.
         if (!content.CrawlRules.Exists(rulepath)){
            CrawlRule cr = content.CrawlRules.Create(CrawlRuleType.ExclusionRule, rulepath);
            // Follow complex URLs (with parameters)
            cr.FollowComplexUrls = true;
            // The new rule is persisted only by this call.
            cr.Update();
         }
      }
      public override void FeatureActivated(SPFeatureReceiverProperties properties)
      {
         SPWebApplication webapplication = properties.Feature.Parent as SPWebApplication;
         // Only web application scoped activation does anything. Other parents return silently.
         if (webapplication == null) return;

         if (webapplication.Sites.Count == 0) return;
         // The first site collection is used only to obtain the shared search context. A web
         // application without sites does nothing.
         SearchContext searchContext = SearchContext.GetContext(webapplication.Sites[0]);
         if (searchContext == null) return;

         Content contentcrawl = new Content(searchContext);
         foreach (string rulepath in rulepaths)
         {
            AddCrawlRule(contentcrawl, rulepath);
         }
      }

      private void DeleteCrawlRule(Content content, string rulepath)
      {
         // Any rule with a matching path is deleted, even if it existed before this feature was
         // activated.
         if (content.CrawlRules.Exists(rulepath))
         {
            CrawlRule cr = content.CrawlRules[rulepath];
            cr.Delete();
         }
      }
      public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
      {
         SPWebApplication webapplication = properties.Feature.Parent as SPWebApplication;
         if (webapplication == null) return;

         if (webapplication.Sites.Count == 0) return;
         SearchContext searchContext = SearchContext.GetContext(webapplication.Sites[0]);
         if (searchContext == null) return;

         Content contentcrawl = new Content(searchContext);
         foreach (string rulepath in rulepaths)
         {
            DeleteCrawlRule(contentcrawl, rulepath);
         }
      }
      public override void FeatureInstalled(SPFeatureReceiverProperties properties)
      {
      }
      public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
      {
      }
   }
}
