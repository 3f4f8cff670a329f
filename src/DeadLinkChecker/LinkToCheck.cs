/*
 * Crawl queue entry: the URL to request and the page it was found on. That page is sent as the
 * Referer header and stored in the Referer column when a problem is reported.
 */
using System;
using HtmlAgilityPack;

namespace DeadLinkChecker
{
    public class LinkToCheck
    {
        public Uri Link;
        public Uri Referer;
        public Uri[] CrawlPath;
        public HtmlNode LinkNode;

        public LinkToCheck(Uri link, Uri referer)
        {
            Link = link;
            Referer = referer;
        }

        public LinkToCheck(Uri link, Uri referer, HtmlNode linknode)
        {
            Link = link;
            Referer = referer;
            LinkNode = linknode;
        }
    }
}
