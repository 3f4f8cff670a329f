// Stand-in for MOSS search administration (namespace Microsoft.Office.Server.Search.Administration): the farm's
// search service with its crawl rules.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Microsoft.Office.Server.Search.Administration
{
    public class SearchContext
    {
        private SearchContext() { }

        /// <summary>The search service of the site collection's farm.</summary>
        public static SearchContext GetContext(SPSite site)
        {
            // The site argument is ignored, and each call returns a new context. Content ignores
            // its context too and always reads the farm's single crawl rule list.
            return new SearchContext();
        }
    }

    public class Content
    {
        public Content(SearchContext searchContext) { }

        public CrawlRuleCollection CrawlRules { get { return SPFarm.Local.CrawlRules; } }
    }

    public enum CrawlRuleType { InclusionRule, ExclusionRule }

    public class CrawlRule
    {
        internal CrawlRuleCollection Rules;
        internal bool Saved;

        public string Path { get; internal set; }
        public CrawlRuleType Type { get; internal set; }
        public bool FollowComplexUrls { get; set; }

        public void Update()
        {
            if (!Saved) Rules.Add(this);
            Saved = true;
        }

        public void Delete()
        {
            Rules.Remove(this);
        }

        internal XElement Save()
        {
            return new XElement("CrawlRule", new XAttribute("Path", Path), new XAttribute("Type", Type), new XAttribute("FollowComplexUrls", FollowComplexUrls));
        }
    }

    public class CrawlRuleCollection : List<CrawlRule>
    {
        public CrawlRule this[string path]
        {
            get { return Find(delegate(CrawlRule rule) { return string.Equals(rule.Path, path, StringComparison.OrdinalIgnoreCase); }); }
        }

        public bool Exists(string path)
        {
            return this[path] != null;
        }

        /// <summary>A new rule, saved by its Update.</summary>
        public CrawlRule Create(CrawlRuleType type, string path)
        {
            CrawlRule rule = new CrawlRule();
            rule.Rules = this;
            rule.Type = type;
            rule.Path = path;
            return rule;
        }

        internal void Load(XElement element)
        {
            CrawlRule rule = Create((CrawlRuleType)Enum.Parse(typeof(CrawlRuleType), (string)element.Attribute("Type")), (string)element.Attribute("Path"));
            rule.FollowComplexUrls = (bool)element.Attribute("FollowComplexUrls");
            rule.Saved = true;
            Add(rule);
        }
    }
}
