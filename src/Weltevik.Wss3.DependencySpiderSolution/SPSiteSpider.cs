/*
 * Crawls the anonymously readable files of a SharePoint site collection over HTTP and records
 * which resources each HTML page refers to. Spider first fills a queue with one URL per file and
 * alternate access URL. It then takes URLs off the queue in first-in, first-out order, requests
 * each one and matches the final URL back to a SharePoint file. HTML pages are parsed with
 * HtmlAgilityPack, and their icon, stylesheet, hyperlink, script and image references are written
 * to the shared DependencyMap through the two delegates given to the constructor. Newly found URLs
 * go back on the same queue only when spidering is enabled in the root web's properties and the
 * include and exclude rules allow them.
 */
using System;
using System.IO;
using System.Xml;
using System.Web;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

using HtmlAgilityPack;

using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint;


namespace Weltevik.Wss3.DependencySpiderSolution
{
    public class SPSiteSpider
    {

        /// <summary>
        /// One reference found on a page. Url is the resolved address used as the resource key.
        /// Text is the label stored with the dependency: link text, image alt or title, or the raw
        /// attribute value for icons, stylesheets and scripts.
        /// </summary>
        class Reference
        {
            public string Url;
            public string Text;
	
            public Reference(string Url, string Text)
            {
                this.Url = Url;
                this.Text = Text;
            }
        }
        
        /// <summary>
        /// Shared state for one crawl: the map that receives all rows, the two delegates that write
        /// to it, the queue of URLs still to request, and the list of URLs already requested or
        /// reached by redirect. Spider fills the three rule fields from the root web's properties.
        /// </summary>
        DependencyMap dependencymap;
        AddOrGetResourceDelegate addorgetresource;
        Queue<string> spiderqueue;
        List<string> spideredurls;
        AddDependencyDelegate adddependency;
        string ExcludeRules;
        string IncludeRules;
        bool SpiderEnabled;

        /// <summary>
        /// Running totals. SpiderCount goes up once per request attempt, and SpiderData adds each
        /// response's reported ContentLength.
        /// </summary>
        public long SpiderCount;
        public long SpiderData;

        /// <summary>
        /// Only sets up an empty queue and list. The crawl rules are not read until Spider is
        /// called.
        /// </summary>
        public SPSiteSpider(DependencyMap dependencymap, AddOrGetResourceDelegate addorgetresource,AddDependencyDelegate adddependency)
        {
            this.dependencymap = dependencymap;
            this.addorgetresource = addorgetresource;
            this.adddependency = adddependency;
            spiderqueue = new Queue<string>();
            spideredurls = new List<string>();
        }

        private string MakeAbsoluteUrl(string pageurl, string link)
        {
            if (Uri.IsWellFormedUriString(link,UriKind.Absolute))
            {
                Uri absoluteurl = new Uri(link);
                return absoluteurl.GetLeftPart(UriPartial.Path);
            }
            // pageurl must be absolute, because the Uri constructor throws otherwise.
            Uri baseurl = new Uri(pageurl);
            Uri absoluteresult = null;
            if (Uri.TryCreate(baseurl, link, out absoluteresult))
            {
                return absoluteresult.GetLeftPart(UriPartial.Path);
            }
            return link;
        }

        /// <summary>
        /// Signature shared by the matchers: each one looks at a single node and appends any
        /// reference it recognises to the list.
        /// </summary>
        delegate void MatchDelegate(HtmlNode node, List<SPSiteSpider.Reference> matchedlist, string responseurl);

        void MatchIconReference(HtmlNode node, List<SPSiteSpider.Reference> matches, string responseurl)
        {
            HtmlAttribute rel = node.Attributes["rel"];
            // Only a rel value of exactly "icon" or "shortcut icon" counts, ignoring case. A rel
            // list such as "icon apple-touch-icon" does not match.
            if (node.Name.Equals("link",StringComparison.InvariantCultureIgnoreCase) && rel != null && (rel.Value.Equals("icon",StringComparison.InvariantCultureIgnoreCase) || rel.Value.Equals("shortcut icon", StringComparison.InvariantCultureIgnoreCase)))
            {
                HtmlAttribute href = node.Attributes["href"];
                if (href != null)
                {
                    string source = href.Value;
                    matches.Add(new Reference(MakeAbsoluteUrl(responseurl,source), source));
                }
            }
        }

        void MatchCssReference(HtmlNode node, List<SPSiteSpider.Reference> matches, string responseurl)
        {
            HtmlAttribute rel = node.Attributes["rel"];
            // rel must be exactly "stylesheet", ignoring case, so "alternate stylesheet" is not
            // collected.
            if (node.Name.Equals("link", StringComparison.InvariantCultureIgnoreCase) && rel != null && rel.Value.Equals("stylesheet",StringComparison.InvariantCultureIgnoreCase))
            {
                HtmlAttribute href = node.Attributes["href"];
                if (href != null)
                {
                    string source = href.Value;
                        matches.Add(new Reference(MakeAbsoluteUrl(responseurl, source), source));
                }
            }
        }

        void MatchLinkReference(HtmlNode node, List<SPSiteSpider.Reference> matches, string responseurl)
        {
            if (node.Name.Equals("a", StringComparison.InvariantCultureIgnoreCase))
            {
                HtmlAttribute href = node.Attributes["href"];
                if (href != null)
                {
                    string source = href.Value;
                    // An href containing the lower-case text "javascript:" is dropped. The test is
                    // case-sensitive.
                    if (!source.Contains("javascript:"))
                    {
                        // The anchor's inner text, not its href, becomes the dependency label.
                        matches.Add(new Reference(MakeAbsoluteUrl(responseurl, source), node.InnerText));
                    }
                }
            }
        }

        void MatchImageReference(HtmlNode node, List<SPSiteSpider.Reference> matches, string responseurl)
        {
            if (node.Name.Equals("img", StringComparison.InvariantCultureIgnoreCase))
            {
                HtmlAttribute src = node.Attributes["src"];
                if (src != null)
                {
                    string source = src.Value;
                    // The label falls back in order: inner text, then alt, then title. If all
                    // three are missing or empty, the label stays empty or null.
                    string text = node.InnerText;
                    if (String.IsNullOrEmpty(text))
                    {
                        HtmlAttribute alt = node.Attributes["alt"];
                        if (alt != null)
                        {
                            text = alt.Value;
                        }
                        if (String.IsNullOrEmpty(text))
                        {
                            HtmlAttribute title = node.Attributes["title"];
                            if (title != null)
                            {
                                text = title.Value;
                            }
                        }
                    }
                    matches.Add(new Reference(MakeAbsoluteUrl(responseurl, source), text));
                }
            }
        }

        void MatchScriptReference(HtmlNode node, List<SPSiteSpider.Reference> matches, string responseurl)
        {
            if (node.Name.Equals("script", StringComparison.InvariantCultureIgnoreCase))
            {
                HtmlAttribute src = node.Attributes["src"];
                if (src != null)
                {
                    string source = src.Value;
                    matches.Add(new Reference(MakeAbsoluteUrl(responseurl, source), source));
                }
            }
        }

        /// <summary>
        /// Walks the tree depth first and runs the matcher on each node after its children, so
        /// matches are appended in post-order. A null matcher only walks.
        /// </summary>
        void RecurseNodesAndMatch(HtmlNode node, List<SPSiteSpider.Reference> matches,MatchDelegate matchdelegate, string responseurl)
        {
            foreach (HtmlNode child in node.ChildNodes)
            {
                RecurseNodesAndMatch(child, matches, matchdelegate, responseurl);
            }
            if (matchdelegate != null)
                matchdelegate.Invoke(node, matches, responseurl);
        }

        /// <summary>
        /// Each of these Get methods walks the whole document once with one matcher, so a page is
        /// traversed five times.
        /// </summary>
        private List<SPSiteSpider.Reference> GetIconReferences(string responseurl, HtmlDocument document)
        {
            List<SPSiteSpider.Reference> matches = new List<SPSiteSpider.Reference>();
            RecurseNodesAndMatch(document.DocumentNode, matches, MatchIconReference, responseurl);
            return matches;
        }

        private List<SPSiteSpider.Reference> GetCssReferences(string responseurl, HtmlDocument document)
        {
            List<SPSiteSpider.Reference> matches = new List<SPSiteSpider.Reference>();
            RecurseNodesAndMatch(document.DocumentNode, matches, MatchCssReference,responseurl);
            return matches;
        }

        private List<SPSiteSpider.Reference> GetImageReferences(string responseurl, HtmlDocument document)
        {
            List<SPSiteSpider.Reference> matches = new List<SPSiteSpider.Reference>();
            RecurseNodesAndMatch(document.DocumentNode, matches, MatchImageReference,responseurl);
            return matches;
        }

        private List<SPSiteSpider.Reference> GetScriptReferences(string responseurl, HtmlDocument document)
        {
            List<SPSiteSpider.Reference> matches = new List<SPSiteSpider.Reference>();
            RecurseNodesAndMatch(document.DocumentNode, matches, MatchScriptReference,responseurl);
            return matches;
        }

        private List<SPSiteSpider.Reference> GetLinkReferences(string responseurl, HtmlDocument document)
        {
            List<SPSiteSpider.Reference> matches = new List<SPSiteSpider.Reference>();
            RecurseNodesAndMatch(document.DocumentNode,matches,MatchLinkReference,responseurl);
            return matches;
        }

        /// <summary>
        /// Records a dependency from the page to every reference found, in the order icons,
        /// stylesheets, hyperlinks, scripts, images. Each target gets a resource row through
        /// addorgetresource even if it is never requested.
        /// </summary>
        private void IndexSharePointPage(SPFile file, string responseurl, WebResponse response, Queue<string> spiderqueue, List<string> spideredurls, DependencyMap dependencymap)
        {
            Trace.WriteLine(String.Format("{0}: Indexing page: \"{1}\"",GetType().FullName,responseurl));
            DependencyMap.ResourceRow resource = addorgetresource(dependencymap, responseurl);
            HtmlDocument document = new HtmlDocument();
            // Load reads the response stream.
            document.Load(response.GetResponseStream());
            List<SPSiteSpider.Reference> icons = GetIconReferences(responseurl, document);
            List<SPSiteSpider.Reference> css = GetCssReferences(responseurl, document);
            List<SPSiteSpider.Reference> images = GetImageReferences(responseurl, document);
            List<SPSiteSpider.Reference> scripts = GetScriptReferences(responseurl, document);
            List<SPSiteSpider.Reference> links = GetLinkReferences(responseurl, document);

            Trace.WriteLine(String.Format("{0}: Scanning page for links: \"{1}\"", GetType().FullName, responseurl));

            foreach (Reference url in icons)
            {
                DependencyMap.ResourceRow foundresource = addorgetresource(dependencymap, url.Url);
                adddependency(dependencymap, resource, foundresource, LinkType.Icon, url.Text);
                // A target is queued only if it has not been requested or queued yet, AllowIndex
                // accepts it and spidering is enabled. AllowIndex runs before SpiderEnabled is
                // tested, so rejected URLs are logged as skipped even when spidering is off.
                if (!(spideredurls.Contains(url.Url) || spiderqueue.Contains(url.Url) || !AllowIndex(url.Url)) && SpiderEnabled)
                {
                    spiderqueue.Enqueue(url.Url);
                }
            }

            foreach (Reference url in css)
            {
                DependencyMap.ResourceRow foundresource = addorgetresource(dependencymap, url.Url);
                adddependency(dependencymap, resource, foundresource, LinkType.Css, url.Text);
                if (!(spideredurls.Contains(url.Url) || spiderqueue.Contains(url.Url) || !AllowIndex(url.Url)) && SpiderEnabled)
                {
                    spiderqueue.Enqueue(url.Url);
                }
            }
            
            foreach (Reference url in links)
            {
                DependencyMap.ResourceRow foundresource = addorgetresource(dependencymap, url.Url);
                adddependency(dependencymap, resource, foundresource, LinkType.Hyperlink, url.Text);
                if (!(spideredurls.Contains(url.Url) || spiderqueue.Contains(url.Url) || !AllowIndex(url.Url)) && SpiderEnabled)
                {
                    spiderqueue.Enqueue(url.Url);
                }
            }

            foreach (Reference url in scripts)
            {
                DependencyMap.ResourceRow foundresource = addorgetresource(dependencymap, url.Url);
                adddependency(dependencymap, resource, foundresource, LinkType.Script, url.Text);
                if (!(spideredurls.Contains(url.Url) || spiderqueue.Contains(url.Url) || !AllowIndex(url.Url)) && SpiderEnabled)
                {
                    spiderqueue.Enqueue(url.Url);
                }
            }
            // Image URLs are queued like pages, so each one is later requested and recorded with
            // its content type.
            foreach (Reference url in images)
            {
                DependencyMap.ResourceRow foundresource = addorgetresource(dependencymap, url.Url);
                adddependency(dependencymap, resource, foundresource, LinkType.Image, url.Text);
                if (!(spideredurls.Contains(url.Url) || spiderqueue.Contains(url.Url) || !AllowIndex(url.Url)) && SpiderEnabled)
                {
                    spiderqueue.Enqueue(url.Url);
                }
            }
        }
        private void IndexSharePointCss(SPFile file, WebResponse response, Queue<string> spiderqueue, List<string> spideredurls, DependencyMap dependencymap)
        {

        }

        /// <summary>
        /// Ties the resource to the file's UniqueId and clears its error flag. The body is parsed
        /// only when the content type contains "text/html", as in "text/html; charset=utf-8", so
        /// stylesheets, scripts and images get no outgoing dependencies.
        /// </summary>
        private void IndexSharePointFile(SPFile file, WebResponse response, string responseurl, Queue<string> spiderqueue, List<string> spideredurls, DependencyMap dependencymap)
        {
            try
            {
                string contenttype = response.ContentType.ToLower();
                Trace.WriteLine(String.Format("{0}: SharePoint file: \"{1}\" ({2})",GetType().FullName,responseurl,contenttype));

                DependencyMap.ResourceRow resource = addorgetresource(dependencymap, responseurl);
                resource.SPID = file.UniqueId;
                resource.Error = false;
                if (contenttype.Contains("text/html"))
                {
                    IndexSharePointPage(file, responseurl, response, spiderqueue, spideredurls, dependencymap);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("{0}: Failed to IndexSharePoint File: \"{1}\"", GetType().FullName, ex.ToString()));
                // The exception is logged and rethrown. Spider's outer handler then records the
                // requested URL as an error, unless it is a FileNotFoundException, which the inner
                // handler records with no error.
                throw;
            }
        }


        private bool AllowIndex(string url)
        {
            bool result = url.StartsWith(Uri.UriSchemeHttp, StringComparison.InvariantCultureIgnoreCase);

            if (result && !String.IsNullOrEmpty(IncludeRules))
            {
                result = false;
                foreach (string rule in IncludeRules.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Each rule is compiled again on every call, and an invalid pattern throws
                    // ArgumentException to the caller.
                    Regex regex = new Regex(rule);
                    if (regex.IsMatch(url))
                        result = true;
                }
            }

            if (result && !String.IsNullOrEmpty(ExcludeRules))
            {
                foreach (string rule in ExcludeRules.Split(new string[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries))
                {
                    Regex regex = new Regex(rule);
                    if (regex.IsMatch(url))
                        result = false;
                }
            }
            if (!result)
            {
                Trace.Write("Skipped: " + url);
            }
            return result;
        }

        /// <summary>
        /// Runs one full crawl: read the rules, fill the queue from SharePoint, then empty the
        /// queue. The rule fields are only overwritten when their property exists, so a reused
        /// instance keeps the values from an earlier call.
        /// </summary>
        public void Spider(SPSite sitecollection)
        {
            if(sitecollection.RootWeb.Properties.ContainsKey("DependencySpider.Exclude"))
            {
                ExcludeRules = sitecollection.RootWeb.Properties["DependencySpider.Exclude"];
            }
            if(sitecollection.RootWeb.Properties.ContainsKey("DependencySpider.Include"))
            {
                IncludeRules = sitecollection.RootWeb.Properties["DependencySpider.Include"];
            }
            if (sitecollection.RootWeb.Properties.ContainsKey("DependencySpider.SpiderEnabled"))
            {
                // A value that does not parse as a Boolean sets SpiderEnabled to false. On a new
                // instance with no such key, spidering stays off because the field defaults to
                // false.
                bool.TryParse(sitecollection.RootWeb.Properties["DependencySpider.SpiderEnabled"],out SpiderEnabled);
            }
            foreach (SPWeb web in sitecollection.AllWebs)
            {
                // Only webs that allow anonymous access are searched, and within them only files
                // whose list grants anonymous ViewListItems are queued.
                if (web.AllowAnonymousAccess)
                {
                    foreach (SPFolder folder in SPSiteIndexer.AllFolders(web.Folders))
                    {
                        foreach (SPFile file in folder.Files)
                        {
                            try
                            {
                                if (file.Item != null && file.Item.ParentList != null && (file.Item.ParentList.AnonymousPermMask64 & SPBasePermissions.ViewListItems) == SPBasePermissions.ViewListItems)
                                {
                                    // One URL is queued per alternate access URL of the web
                                    // application, so the same file is requested under each of its
                                    // host names.
                                    foreach (SPAlternateUrl alternateurl in sitecollection.WebApplication.AlternateUrls)
                                    {
                                        string fileurl = SPUrlUtility.CombineUrl(alternateurl.IncomingUrl, file.ServerRelativeUrl);
                                        if (AllowIndex(fileurl))
                                        {
                                            spiderqueue.Enqueue(fileurl);
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // A failure on one file is only logged, and the loop moves on to
                                // the next file.
                                Trace.WriteLine(String.Format("Unable to Spider \"{0}\" in web \"{1}\"", file.Url, web.Url));
                            }
                        }
                    }
                }
                // AllWebs hands out a new SPWeb for each item, so each one is disposed after use.
                web.Dispose();
            }
            Trace.Write(String.Format("Number or urls fed to the spider: {0}", spiderqueue.Count));
            // Pages found during indexing are added to this same queue and handled by this loop
            // until no URLs remain.
            while (spiderqueue.Count > 0)
            {
                string url = spiderqueue.Dequeue();
                // The URL is marked as spidered before the request, so later pages never queue a
                // failed URL again. This check only keeps the list free of duplicates.
                if (!spideredurls.Contains(url))
                {
                    spideredurls.Add(url);
                }
                try
                {
                    // No credentials are set on the request. Redirects are followed, and each
                    // request may take up to 60 seconds.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Proxy = WebRequest.DefaultWebProxy;
                    request.KeepAlive = false;
                    request.Method = "GET";
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.Timeout = 60000; //60 secs
                    request.AllowAutoRedirect = true;
                    // Counted before the response arrives, so failed requests are included.
                    SpiderCount++;

                    Trace.Write("Spider requesting: " + url);
                    using (WebResponse response = request.GetResponse())
                    {
                        Trace.Write("Spider request result: " + response.ContentType + "  " + response.ContentLength);
                        SpiderData = SpiderData + response.ContentLength;

                        var responseurl = response.ResponseUri.ToString();
                        // After a redirect, the final URL is also marked as spidered so references
                        // to it are not queued.
                        if (!url.Equals(responseurl))
                        {
                            if (!spideredurls.Contains(responseurl))
                            {
                                spideredurls.Add(responseurl);
                            }
                        }

                        // The query string is dropped and only %20 is turned back into a space
                        // before the path is passed to SPSite and GetFile. Other escape sequences
                        // stay as they are.
                        responseurl = response.ResponseUri.GetLeftPart(UriPartial.Path);
                        responseurl = responseurl.Replace("%20", " ");

                        try
                        {
                            // Opens the site collection and web that contain the URL. A URL
                            // outside any site collection throws FileNotFoundException, which is
                            // handled below as a plain resource.
                            using (SPSite sitereferences = new SPSite(responseurl))
                            {
                                using (SPWeb website = sitereferences.OpenWeb())
                                {
                                    SPFile file = null;
                                    // If no web exists at that URL, the file is looked up through
                                    // the root web instead.
                                    if (!website.Exists)
                                    {
                                        file = sitereferences.RootWeb.GetFile(responseurl);
                                    }
                                    else
                                    {
                                        file = website.GetFile(responseurl);
                                    }

                                    if (file != null && file.Exists)
                                    {
                                        IndexSharePointFile(file, response, responseurl, spiderqueue, spideredurls, dependencymap);
                                        // After a redirect the file is recorded under both the
                                        // final and the requested URL, so pages linking to either
                                        // one find it.
                                        if (!url.Equals(responseurl))
                                        {
                                            IndexSharePointFile(file, response, url, spiderqueue, spideredurls, dependencymap);
                                        }
                                    }
                                    else
                                    {
                                        // Anything that is not a SharePoint file is recorded under
                                        // the full response URL, query string included, with its
                                        // content type and no error.
                                        DependencyMap.ResourceRow resource = addorgetresource(dependencymap, response.ResponseUri.ToString());
                                        resource.ContentType = response.ContentType;
                                        resource.Error = false;
                                    }
                                }
                            }
                        }
                        catch (FileNotFoundException)
                        {
                            DependencyMap.ResourceRow resource = addorgetresource(dependencymap, response.ResponseUri.ToString());
                            resource.ContentType = response.ContentType;
                            resource.Error = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure reaching this handler, such as an HTTP error, a timeout or a
                    // rethrown indexing error, is recorded under the requested URL with the
                    // exception message in ContentType and Error set.
                    Trace.WriteLine(String.Format("{0}: Error \"{1}\" for \"{2}\"", GetType().FullName, url, ex.Message));
                    DependencyMap.ResourceRow resource = addorgetresource(dependencymap, url);
                    resource.ContentType = ex.Message;                    
                    resource.Error = true;
                }
            }
            
        }

    }

}
