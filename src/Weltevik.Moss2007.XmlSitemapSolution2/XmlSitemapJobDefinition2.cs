/*
 * Timer job that writes sitemap.N.xml files and a sitemapindex.xml into the root web of each site
 * collection in its web application whose enable property is true. Execute picks the site
 * collections, and ProcessSiteCollection walks the anonymously readable publishing pages, filling
 * urlset documents of up to 1000 entries. AddPublishingPageToSitemap builds each url entry.
 * AddSitemapDocument saves a full urlset as a file and adds its entry to the shared index
 * document, which is saved last.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Utilities;

namespace Weltevik.Moss2007.XmlSitemapSolution2
{
    public class XmlSitemapJobDefinition2 : SPJobDefinition
    {
        /// <summary>
        /// Matched by name in the feature receiver and in the on-demand stsadm command, which
        /// appends "_now" for its one-off copy.
        /// </summary>
        public static string JobName = "XmlSitemapJob2";
        public static Guid JobId = new Guid("{CC08561B-4B81-4ce6-8A21-C815844105D6}");
        private const string SITEMAPNAMESPACE = "http://www.sitemaps.org/schemas/sitemap/0.9";
        private const int MAXPAGESPERSITEMAP = 1000;

        /// <summary>
        /// Empty constructor so the timer service can recreate the persisted job before it calls
        /// Execute.
        /// </summary>
        public XmlSitemapJobDefinition2()
        {
        }

        /// <summary>
        /// The Job lock type lets only one server run each occurrence; the null server argument
        /// ties the job to no particular machine.
        /// </summary>
        public XmlSitemapJobDefinition2(SPWebApplication webapplication)
            : base(XmlSitemapJobDefinition2.JobName, webapplication,
                    null, SPJobLockType.Job)
        {
            Title = "XmlSitemapJobDefinition2";
        }

        protected void AddPublishingPageToSitemap(PublishingPage page, PublishingWeb web, XmlDocument sitemapdocument, XmlElement urlset, string XmlSitemapHostname)
        {
            try
            {
                XmlElement url = (XmlElement)urlset.AppendChild(sitemapdocument.CreateElement("url", SITEMAPNAMESPACE));

                XmlElement loc = (XmlElement)url.AppendChild(sitemapdocument.CreateElement("loc", SITEMAPNAMESPACE));
                // The site collection's server-relative path is cut from the page path, and the
                // rest is appended to the host. For site "/sites/a" and page
                // "/sites/a/Pages/x.aspx" the loc is the host plus "/Pages/x.aspx". For a root
                // site, "/" trims to empty, so the whole path is kept.
                loc.InnerText = SPUrlUtility.CombineUrl(XmlSitemapHostname, page.ListItem.File.ServerRelativeUrl.Substring(web.Web.Site.ServerRelativeUrl.TrimEnd('/').Length));

                XmlElement lastmod = (XmlElement)url.AppendChild(sitemapdocument.CreateElement("lastmod", SITEMAPNAMESPACE));
                lastmod.InnerText = page.LastModifiedDate.ToString("yyyy-MM-dd");

                // A single version gives no interval to average, so changefreq is left out.
                if (page.ListItem.Versions.Count > 1)
                {
                    SPListItemVersion version_oldest = page.ListItem.Versions[page.ListItem.Versions.Count - 1];
                    SPListItemVersion version_latest = page.ListItem.Versions[0];

                    TimeSpan ts = version_latest.Created.Subtract(version_oldest.Created);
                    // The span between the oldest and newest version is divided by the version
                    // count; 10 versions spread over 400 hours give 40 hours, which falls in the
                    // weekly band.
                    double hit_avg_pr_hrs = ts.TotalHours / page.ListItem.Versions.Count;


                    string changeFrequency = null;

                    // Bands are up to 24 hours daily, up to 168 weekly, up to 8760 monthly, and
                    // anything longer yearly; a negative span also falls through to yearly.
                    if (0.0 <= hit_avg_pr_hrs && hit_avg_pr_hrs <= 24.0)
                    {
                        changeFrequency = "daily";
                    }
                    else if (24.0 < hit_avg_pr_hrs && hit_avg_pr_hrs <= 7.0 * 24.0)
                    {
                        changeFrequency = "weekly";
                    }
                    else if (7.0 * 24.0 < hit_avg_pr_hrs && hit_avg_pr_hrs <= 365.0 * 24.0)
                    {
                        changeFrequency = "monthly";
                    }
                    else
                    {
                        changeFrequency = "yearly";
                    }

                    if (!string.IsNullOrEmpty(changeFrequency))
                    {
                        XmlElement changefreq = (XmlElement)url.AppendChild(sitemapdocument.CreateElement("changefreq", SITEMAPNAMESPACE));
                        changefreq.InnerText = changeFrequency;
                    }
                }

                XmlElement priority = (XmlElement)url.AppendChild(sitemapdocument.CreateElement("priority", SITEMAPNAMESPACE));
                // The comparison uses the list item's unique id, so a web without a default page
                // gives every page 0.5.
                if (web.DefaultPage != null && web.DefaultPage.UniqueId.Equals(page.ListItem.UniqueId))
                {
                    priority.InnerText = "1.0";
                }
                else
                {
                    priority.InnerText = "0.5";
                }
            }
            catch (Exception error)
            {
                // The error is traced and swallowed so one bad page does not stop the batch;
                // elements already appended for it stay in the urlset and count toward the limit.
                System.Diagnostics.Trace.WriteLine(string.Format("{0}: Error at AddPublishingPageToSitemap \"{2}\":\r\n{1}", GetType().FullName, error.ToString(), page.Url));
            }
        }

        protected void AddSitemapDocument(XmlDocument sitemapdocument, SPSite site, XmlDocument indexdocument, XmlElement sitemapindex, int count, string XmlSitemapHostname)
        {
            // The comment is written ahead of the document, and the stream is rewound after
            // flushing so Files.Add reads it from the start; a file with the same name is
            // overwritten.
            MemoryStream memStream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(memStream, Encoding.UTF8);
            writer.Formatting = Formatting.Indented;
            writer.WriteComment("Last updated on " + DateTime.Now.ToString());
            sitemapdocument.Save(writer);
            writer.Flush();
            memStream.Seek(0, SeekOrigin.Begin);
            string strFileName = String.Format("sitemap.{0}.xml", count);
            site.RootWeb.Files.Add(strFileName, memStream, true);
            memStream.Close();

            System.Diagnostics.Trace.WriteLine(string.Format("Updated \"{0}\"", strFileName));

            // Each saved file gets a sitemap entry in the index, pointing at the host plus the
            // file name, with today's date as lastmod.
            XmlElement sitemap = (XmlElement)sitemapindex.AppendChild(indexdocument.CreateElement("sitemap", SITEMAPNAMESPACE));

            XmlElement loc = (XmlElement)sitemap.AppendChild(indexdocument.CreateElement("loc", SITEMAPNAMESPACE));
            XmlElement lastmod = (XmlElement)sitemap.AppendChild(indexdocument.CreateElement("lastmod", SITEMAPNAMESPACE));

            loc.InnerText = SPUrlUtility.CombineUrl(XmlSitemapHostname, strFileName);
            lastmod.InnerText = DateTime.Now.ToString("yyyy-MM-dd");
        }

        private void ProcessSiteCollection(SPSite siteCollection)
        {
            // Host for all links; a missing or empty property falls back to the site collection
            // URL.
            string XmlSitemapHostname = siteCollection.RootWeb.Properties[ManageXmlSitemap.XMLSITEMAPURL];
            if (string.IsNullOrEmpty(XmlSitemapHostname)) XmlSitemapHostname = siteCollection.Url;

            int count = 0;
            XmlDocument CompleteSitemapIndexdocument = new XmlDocument();
            XmlElement CompleteSitemapIndex = (XmlElement)CompleteSitemapIndexdocument.AppendChild(CompleteSitemapIndexdocument.CreateElement("sitemapindex", SITEMAPNAMESPACE));

            // The site is reopened with the system account's token so all webs and pages can be
            // read; the anonymous checks below decide what is listed.
            using (SPSite site = new SPSite(siteCollection.ID, siteCollection.SystemAccount.UserToken))
            {
                // dom and urlset live across all webs, so one file can hold pages from several
                // webs; a null dom means no batch is open.
                XmlDocument dom = null;
                XmlElement urlset = null;

                foreach (SPWeb subsite in site.AllWebs)
                using (subsite)
                {
                    // Webs without anonymous access, non-publishing webs and Pages lists marked
                    // NoCrawl are skipped whole, and each web is disposed by the using block.
                    if (!subsite.AllowAnonymousAccess)
                    {
                        continue;
                    }

                    if (!PublishingWeb.IsPublishingWeb(subsite))
                    {
                        continue;
                    }

                    PublishingWeb pweb = PublishingWeb.GetPublishingWeb(subsite);
                    if (pweb.PagesList.NoCrawl)
                    {
                        continue;
                    }

                    foreach (PublishingPage p in pweb.GetPublishingPages())
                    {
                        // Pages whose list does not grant anonymous users ViewListItems are left
                        // out.
                        if ((p.ListItem.ParentList.AnonymousPermMask64 & SPBasePermissions.ViewListItems) != SPBasePermissions.ViewListItems)
                        {
                            continue;
                        }

                        if (dom == null)
                        {
                            dom = new XmlDocument();
                            urlset = (XmlElement)dom.AppendChild(dom.CreateElement("urlset", SITEMAPNAMESPACE));
                        }

                        AddPublishingPageToSitemap(p, pweb, dom, urlset, XmlSitemapHostname);

                        // A full batch is saved at once and dom is cleared so the next page opens
                        // a new document. For example, 2500 pages give files 0 and 1 with 1000
                        // entries each here, and file 2 with 500 below.
                        if (urlset.ChildNodes.Count >= MAXPAGESPERSITEMAP)
                        {
                            AddSitemapDocument(dom, site, CompleteSitemapIndexdocument, CompleteSitemapIndex, count, XmlSitemapHostname);
                            count++;
                            dom = null;
                        }
                    }
                }

                // Writes the last partial batch; with an exact multiple of 1000, dom is already
                // null and no empty file is made.
                if (dom != null)
                {
                    AddSitemapDocument(dom, site, CompleteSitemapIndexdocument, CompleteSitemapIndex, count, XmlSitemapHostname);
                    count++;
                }
            }

            // The index is written even when no page qualified, holding no sitemap entries, and
            // replaces any earlier sitemapindex.xml.
            MemoryStream memStream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(memStream, Encoding.UTF8);
            writer.WriteComment("Last updated on " + DateTime.Now.ToString());
            writer.Formatting = Formatting.Indented;
            CompleteSitemapIndexdocument.Save(writer);
            writer.Flush();

            memStream.Seek(0, SeekOrigin.Begin);

            StreamReader sr = new StreamReader(memStream);
            SPFile file = siteCollection.RootWeb.Files.Add("sitemapindex.xml", memStream, true);
        }

        public override void Execute(Guid targetInstanceId)
        {
            SPWebApplication webapp = WebApplication;
            System.Diagnostics.Trace.WriteLine(string.Format("{0}: Execute start", GetType().FullName));

            try
            {
                foreach (SPSite siteCollection in WebApplication.Sites)
                {
                    // The inner try keeps one failing site collection from stopping the rest, and
                    // Dispose runs after it either way.
                    try
                    {
                        // Only a root web property that parses as true triggers processing;
                        // missing, false and unparseable values are only traced.
                        if (siteCollection.RootWeb.Properties.ContainsKey(ManageXmlSitemap.XMLSITEMAPENABLED))
                        {
                            bool enabled = false;
                            if (bool.TryParse(siteCollection.RootWeb.Properties[ManageXmlSitemap.XMLSITEMAPENABLED], out enabled))
                            {
                                if (enabled)
                                {
                                    System.Diagnostics.Trace.WriteLine(string.Format("{0}: XmlSiteMap enabled for SiteCollection \"{1}\"", GetType().FullName, siteCollection.ServerRelativeUrl));
                                    ProcessSiteCollection(siteCollection);
                                }
                                else
                                {
                                    System.Diagnostics.Trace.WriteLine(string.Format("{0}: XmlSiteMap disabled for SiteCollection \"{1}\"", GetType().FullName, siteCollection.ServerRelativeUrl));
                                }
                            }
                            else
                            {
                                System.Diagnostics.Trace.WriteLine(string.Format("{0}: XmlSiteMap set invalid for SiteCollection \"{1}\"", GetType().FullName, siteCollection.ServerRelativeUrl));
                            }
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine(string.Format("{0}: XmlSiteMap not set for SiteCollection \"{1}\"", GetType().FullName, siteCollection.ServerRelativeUrl));
                        }
                    }
                    catch (Exception error)
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("{0}: Error on SiteCollection \"{1}\":\r\n{2}", GetType().FullName, siteCollection.ServerRelativeUrl, error.ToString()));
                    }
                    siteCollection.Dispose();
                }
            }
            catch (Exception error)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("{0}: Error:\r\n{1}", GetType().FullName, error.ToString()));
            }

            System.Diagnostics.Trace.WriteLine(string.Format("{0}: Execute end", GetType().FullName));
            base.Execute(targetInstanceId);
        }
    }
}
