/*
 * Pairs an absolute http or https URL found in a page with the HTML node whose href or src
 * attribute held it.
 */
using System;
using HtmlAgilityPack;

namespace DeadLinkChecker
{
    public class DocumentLink
    {
        public Uri Link;
        public HtmlNode LinkNode;

        public DocumentLink(Uri link, HtmlNode linknode)
        {
            Link = link;
            LinkNode = linknode;
        }
    }
}
