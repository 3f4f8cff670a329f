/*
 * Timer job that crawls every site collection in its web application and records unreachable links
 * in each root web's BrokenLinks list. Execute opens each site collection under its system account
 * and hands it to CheckSiteCollection. That method first rechecks entries already in the list,
 * then runs a breadth-first crawl from the site's URL under each alternate access mapping. Crawl
 * fetches one link and reports non-OK results through ReportProblem. For HTML pages inside the
 * same site collection, it extracts href and src targets and enqueues the unseen ones, sharing a
 * per-site list of lower-cased successful URLs to avoid refetching.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Principal;
using HtmlAgilityPack;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace DeadLinkChecker
{
    public class DeadLinkCheckerJobDefinition : SPJobDefinition
    {
        /// <summary>
        /// SharePoint needs a parameterless constructor to rebuild persisted job definitions.
        /// </summary>
        public DeadLinkCheckerJobDefinition() { }

        public DeadLinkCheckerJobDefinition(string jobName, SPService service, SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, targetType)
        { }

        /// <summary>
        /// Used when registering the job: it binds the job to the web application with no specific
        /// server, and SPJobLockType.Job lets only one server run it at a time.
        /// </summary>
        public DeadLinkCheckerJobDefinition(string jobName, SPWebApplication webApplication)
            : base(jobName, webApplication, null, SPJobLockType.Job)
        {
            this.Title = "Dead Link Checker";
        }

        private DocumentLink[] GetReferencesFromDocument(HtmlDocument document, WebResponse response)
        {
            List<DocumentLink> links = new List<DocumentLink>();
            Queue<HtmlNode> nodes = new Queue<HtmlNode>();

            nodes.Enqueue(document.DocumentNode);

            while (nodes.Count > 0)
            {
                HtmlNode node = nodes.Dequeue();

                foreach (HtmlNode childnode in node.ChildNodes)
                    nodes.Enqueue(childnode);

                HtmlAttribute hrefattribute = node.Attributes["href"];
                if (hrefattribute != null)
                {
                    Uri href = null;
                    try
                    {
                        // Tries the value as an absolute URI first; a relative value throws here
                        // and falls through to the base-relative parse.
                        href = new Uri(hrefattribute.Value);
                    }
                    catch
                    {
                        try
                        {
                            href = new Uri(response.ResponseUri, hrefattribute.Value);
                        }
                        catch
                        { }
                    }

                    // Keeps only web links, compared case-insensitively, so "HTTP" counts as http.
                    if (href != null)
                        if (!String.Equals(href.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                            !String.Equals(href.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                            href = null;

                    if (href != null)
                        links.Add(new DocumentLink(href, node));
                }

                HtmlAttribute srcattribute = node.Attributes["src"];
                if (srcattribute != null)
                {
                    Uri src = null;
                    try
                    {
                        src = new Uri(srcattribute.Value);
                    }
                    catch
                    {
                        try
                        {
                            src = new Uri(response.ResponseUri, srcattribute.Value);
                        }
                        catch
                        { }
                    }

                    if (src != null)
                        if (!String.Equals(src.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                            !String.Equals(src.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                            src = null;

                    if (src != null)
                        links.Add(new DocumentLink(src, node));
                }
            }

            return links.ToArray();
        }

        /// <summary>
        /// Sends one anonymous GET to the URL with the given Referer header and returns the
        /// response, or null. It follows up to 10 redirects and gives up after 15 seconds. On any
        /// exception, problem receives the exception message; otherwise problem stays null.
        /// HttpWebRequest raises WebException for error statuses such as 404, so those cases come
        /// back as null with the exception text.
        /// </summary>
        public HttpWebResponse GetResponse(
            string url,
            string referer,
            out string problem)
        {
            problem = null;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
            });

            HttpWebResponse response = null;

            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
                request.Proxy = WebRequest.GetSystemWebProxy();
                request.Referer = referer;
                // An empty credential cache, with default credentials and pre-authentication off,
                // sends no identity, so links are judged as an unauthenticated visitor would see
                // them.
                request.Credentials = new CredentialCache();
                request.ImpersonationLevel = TokenImpersonationLevel.Anonymous;
                request.PreAuthenticate = false;
                request.AuthenticationLevel = AuthenticationLevel.None;
                request.UseDefaultCredentials = false;
                request.Method = WebRequestMethods.Http.Get;
                request.Timeout = 15000;
                request.AllowAutoRedirect = true;
                // A null container means no cookies are sent or kept between requests.
                request.CookieContainer = null;
                request.MaximumAutomaticRedirections = 10;
                request.UnsafeAuthenticatedConnectionSharing = false;

                response = (HttpWebResponse)request.GetResponse();
            }
            catch (Exception ex)
            {
                problem = ex.Message;

                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                });
            }


            return response;
        }

        /// <summary>
        /// Parses the response body as HTML and returns its links, or null if reading or parsing
        /// throws. Callers treat null as "cannot tell" and leave entries unchanged. The response is
        /// not closed here; the caller owns it.
        /// </summary>
        public DocumentLink[] GetReferences(HttpWebResponse response)
        {
            DocumentLink[] links = null;

            System.IO.Stream stream = response.GetResponseStream();
            try
            {
                System.IO.StreamReader reader = new System.IO.StreamReader(stream);
                HtmlDocument document = new HtmlDocument();
                document.Load(stream);

                links = GetReferencesFromDocument(document, response);
            }
            catch (Exception)
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                });
            }

            return links;
        }

        private bool IsAlreadyProcessed(List<string> successfullurls, string link)
        {
            // Case-insensitivity comes only from lower-casing both the stored and the tested
            // string; the lookup is a linear scan.
            return successfullurls.Contains(link.ToLower());
        }

        private void MarkAsAlreadyProcessed(List<string> successfullurls, string link)
        {
            if (!IsAlreadyProcessed(successfullurls, link))
                successfullurls.Add(link.ToLower());
        }

        /// <summary>
        /// Decides membership by opening an SPSite for the URL and comparing its ID with the given
        /// site. Any failure to open, such as a URL outside the farm, counts as outside. The opened
        /// site is disposed by the using block.
        /// </summary>
        protected bool UrlInSiteCollection(SPSite site, string url)
        {
            bool siteincollection = false;
            try
            {
                using (SPSite othersitecollection = new SPSite(url))
                {
                    if (othersitecollection.ID.Equals(site.ID))
                        siteincollection = true;
                }
            }
            catch
            { }
            return siteincollection;
        }

        protected void DeleteListitems(SPListItemCollection listitems)
        {
            // Deletes from the last index down, so removing an item does not shift the indexes
            // still to visit.
            for (int i = (listitems.Count - 1); i >= 0; i--)
            {
                listitems[i].Delete();
            }
        }

        /// <summary>
        /// Upserts a broken-link entry keyed by Referer and Title, which holds the link URL. It
        /// creates an item when none matches; otherwise it overwrites Problem on every matching
        /// item. Both values are XML-escaped because they are embedded in CAML, so a URL containing
        /// "&amp;" still yields a valid query.
        /// </summary>
        protected void ReportProblem(LinkToCheck linktocheck, SPList bllist, string problem)
        {
            SPQuery query = new SPQuery();
            query.Query = String.Format("<Where><And>" +
                                        "<Eq><FieldRef Name=\"Referer\" /><Value Type=\"Text\">{0}</Value></Eq>" +
                                        "<Eq><FieldRef Name=\"Title\" /><Value Type=\"Text\">{1}</Value></Eq>" +
                                        "</And></Where>",
                                        System.Security.SecurityElement.Escape(linktocheck.Referer.ToString()),
                                        System.Security.SecurityElement.Escape(linktocheck.Link.ToString()));

            SPListItemCollection listitems = bllist.GetItems(query);

            SPListItem listitem;

            if (listitems.Count == 0)
            {
                listitem = bllist.Items.Add();
                listitem["Title"] = linktocheck.Link.ToString();
                listitem["Referer"] = linktocheck.Referer.ToString();
                listitem["Problem"] = problem;
                listitem.Update();
            }
            else
            {
                foreach (SPListItem item in listitems)
                {
                    listitem = item;
                    listitem["Problem"] = problem;
                    listitem.Update();
                }
            }
        }

        protected void DeleteFixedBrokenLinks(SPListItemCollection refererlinks, DocumentLink[] links)
        {
            for (int i = (refererlinks.Count - 1); i >= 0; i--)
            {
                SPListItem refererlink = refererlinks[i];
                // Title holds the broken link's URL here, not the referer.
                string strreferer = (string)refererlink["Title"];
                               
                bool linkfound = false;

                if (links != null)
                {
                    foreach (DocumentLink link in links)
                    {
                        if (String.Compare(link.Link.ToString(), strreferer, true) == 0)
                            linkfound = true;
                    }
                }

                if (!linkfound)
                    refererlink.Delete();
            }
        }

        /// <summary>
        /// Revalidates existing entries before a new crawl, in two passes. The first pass works per
        /// distinct Referer. If that page is outside this site collection or no longer returns OK,
        /// all its entries are dropped; otherwise entries whose link has left the page are removed.
        /// The second pass requests each remaining link again: OK deletes the entry, and anything
        /// else refreshes Problem. If the list cannot be found, nothing happens.
        /// </summary>
        protected void RecheckBrokenLinks(SPSite site)
        {
            SPList bllist = null;
            try
            {
                bllist = site.RootWeb.GetList(site.RootWeb.ServerRelativeUrl.TrimEnd('/') + "/Lists/BrokenLinks");
                // Permits the item updates and deletes below outside a validated form post.
                bllist.ParentWeb.AllowUnsafeUpdates = true;
            }
            catch
            {
                bllist = null;
            }

            if (bllist != null)
            {
                // Retrieve all referers
                List<string> referers = new List<string>();
                // List.Contains is exact and case-sensitive, so referers that differ only in case
                // are rechecked separately.
                for (int i = (bllist.Items.Count - 1); i >= 0; i--)
                {
                    SPListItem item = bllist.Items[i];
                    string referer = (string)item["Referer"];
                    if (!referers.Contains(referer))
                        referers.Add(referer);
                }

                // Now, check all the referers
                foreach(string referer in referers)
                {
                    // Retrieve all brokenlink-items for the current referer
                    SPQuery query = new SPQuery();
                    query.Query = String.Format("<Where><Eq><FieldRef Name=\"Referer\" /><Value Type=\"Text\">{0}</Value></Eq></Where>", System.Security.SecurityElement.Escape(referer));
                    SPListItemCollection refererlinks = bllist.GetItems(query);                    

                    // Check it the referer is in the site collection
                    if (!UrlInSiteCollection(site, referer))
                    {
                        // The referer is outside the site collection or cannot be opened, so its
                        // entries are dropped rather than rechecked.
                        DeleteListitems(refererlinks);
                        continue;
                    }
                    
                    // Retrieve the referer-page
                    HttpWebResponse refererresponse = null;
                    string problem;                    
                    try
                    {
                        // The referer page itself is fetched with an empty Referer header.
                        refererresponse = GetResponse(referer, string.Empty, out problem);

                        if (refererresponse == null || refererresponse.StatusCode != HttpStatusCode.OK)
                        {
                            // With no page left to hold the links, all of this referer's entries
                            // are removed.
                            DeleteListitems(refererlinks);
                            continue;
                        }

                        DocumentLink[] links = GetReferences(refererresponse);
                        // When parsing fails, links is null and this referer's entries stay
                        // unchanged.
                        if (links != null)
                            DeleteFixedBrokenLinks(refererlinks, links);
                    }
                    finally
                    {
                        // Runs on continue and on exceptions too, so the connection is always
                        // released.
                        if (refererresponse != null)
                            refererresponse.Close();
                    }
                }

                // Now, we are going to check if older broken links are fixed...
                for (int i = (bllist.Items.Count - 1); i >= 0; i--)
                {
                    // Items are re-read after the deletions above, so only surviving entries are
                    // retested.
                    SPListItem listitem = bllist.Items[i];
                    string referer = (string)listitem["Referer"];
                    string link = (string)listitem["Title"];

                    HttpWebResponse linkresponse = null;                    
                    try
                    {
                        string problem = null;
                        linkresponse = GetResponse(link, referer, out problem);
                        if (linkresponse != null)
                        {
                            // Whooohaaa, the broken link is fixed!
                            if (linkresponse.StatusCode == HttpStatusCode.OK)
                            {
                                listitem.Delete();
                            }
                            else // Nope, it's still broken
                            {
                                // Stores the HTTP status text, for example "Not Found", as the
                                // current problem.
                                listitem["Problem"] = linkresponse.StatusDescription;
                                listitem.Update();
                            }
                        }
                        else // Nope, it's still broken
                        {
                            // Stores the exception message returned by GetResponse.
                            listitem["Problem"] = problem;
                            listitem.Update();                            
                        }
                    }
                    finally
                    {
                        if (linkresponse != null)
                            linkresponse.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Processes one queued link. A null response or a non-OK status is reported against the
        /// link's referer. On OK, both the requested URL and the final URL after redirects are
        /// marked successful, lower-cased, so later references to either are skipped. Only HTML
        /// responses whose final URL lies in the crawled site collection are parsed, so external
        /// pages are checked but not followed. Exceptions are caught so the crawl goes on, and the
        /// response is always closed.
        /// </summary>
        protected void Crawl(LinkToCheck link, SPSite crawlsite, SPList bllist, List<string> successfullurls, Queue<LinkToCheck> linkstocheck)
        {
            HttpWebResponse response = null;
            try
            {
                string problem;
                response = GetResponse(link.Link.ToString(), link.Referer.ToString(), out problem);

                if (response == null)
                {
                    ReportProblem(link, bllist, problem);
                    return;
                }

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // Mark this link as processed
                    string successfullink = link.Link.ToString().ToLower();
                    if (!successfullurls.Contains(successfullink))
                        successfullurls.Add(successfullink);

                    // Mark the redirect of this link as processed as well
                    string successfullredirectlink = response.ResponseUri.ToString().ToLower();
                    if (!successfullurls.Contains(successfullredirectlink))
                        successfullurls.Add(successfullredirectlink);

                    // Parse the document for links when required
                    if (response.ContentType.IndexOf("text/html", StringComparison.InvariantCultureIgnoreCase) != -1 &&
                        UrlInSiteCollection(crawlsite, successfullredirectlink))
                    {
                        SPSecurity.RunWithElevatedPrivileges(delegate()
                        {
                        });

                        using (System.IO.Stream stream = response.GetResponseStream())
                        {
                            System.IO.StreamReader reader = new System.IO.StreamReader(stream);
                            HtmlDocument doc = new HtmlDocument();
                            doc.Load(stream);

                            // Extract the links
                            DocumentLink[] links = GetReferencesFromDocument(doc, response);

                            // A link is skipped when it already succeeded, or when the same link
                            // from the same referer is already queued. A target already queued
                            // from another page is still enqueued, so each referer gets its own
                            // report. Failed links are never marked, so a broken link found on
                            // three pages is fetched three times.
                            foreach (DocumentLink referencedlink in links)
                            {
                                string strreferencedlink = referencedlink.Link.ToString().ToLower();

                                // Is the link marked as already processed?
                                if (successfullurls.Contains(strreferencedlink))
                                    strreferencedlink = null;

                                // Is the link already in the queue?
                                foreach (LinkToCheck linktocheck in linkstocheck)
                                {
                                    // Compares with Uri equality here, while the success check
                                    // above compares lower-cased strings.
                                    if (linktocheck.Link.Equals(referencedlink.Link) && linktocheck.Referer.Equals(link.Link))
                                        strreferencedlink = null;
                                }

                                if (strreferencedlink != null)
                                    linkstocheck.Enqueue(new LinkToCheck(referencedlink.Link, link.Link));
                            }
                        }
                    }
                }
                else
                {  
                    problem = response.StatusDescription;
                    ReportProblem(link, bllist, problem);

                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                    });
                }
            }
            catch (Exception)
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                });
            }
            finally
            {
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Checks one site collection; successfullurls is local, so each site collection starts
        /// with no crawl state. Seeds the queue with one start link per alternate access mapping
        /// URL of the web application, each acting as its own referer. The loop runs until the
        /// queue is empty, while Crawl keeps appending to it.
        /// </summary>
        protected void CheckSiteCollection(SPSite site)
        {
            List<string> successfullurls = new List<string>();

            RecheckBrokenLinks(site);

            // Initalize the link to check-queue
            Queue<LinkToCheck> linkstocheck = new Queue<LinkToCheck>();

            // Retrieve the Broken Links-list
            SPList bllist = site.RootWeb.GetList(site.RootWeb.ServerRelativeUrl.TrimEnd('/') + "/Lists/BrokenLinks");
            // Switched back off at the end of this method.
            bllist.ParentWeb.AllowUnsafeUpdates = true;

            if (bllist != null)
            {
                foreach (SPAlternateUrl altUrl in site.WebApplication.AlternateUrls)
                {
                    Uri url = new Uri(altUrl.Uri, site.ServerRelativeUrl.TrimEnd('/') + "/");

                    LinkToCheck startlink = new LinkToCheck(url, url);
                    linkstocheck.Enqueue(startlink);
                }
                
                while (linkstocheck.Count > 0)
                {
                    LinkToCheck link = linkstocheck.Dequeue();
                    Crawl(link, site, bllist, successfullurls, linkstocheck);
                }
            }
            else
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                });
            }

            // Disable unsafe updates again back to normal
            bllist.ParentWeb.AllowUnsafeUpdates = false;
        }

        /// <summary>
        /// Walks the web application's site collections from the last index down. Each is reopened
        /// with its system account's token, so the list writes run with that account's rights. An
        /// exception in one site collection is caught, so the remaining ones are still checked.
        /// Both the enumerated SPSite and the reopened one are disposed.
        /// </summary>
        public override void Execute(Guid contentDbId)
        {
            SPWebApplication webApp = this.Parent as SPWebApplication;

            for (int i = (webApp.Sites.Count - 1); i >= 0; i--)
            {
                SPSite currentSite = null;
                try
                {
                    currentSite = webApp.Sites[i];

                    using (SPSite site = new SPSite(currentSite.ID, currentSite.SystemAccount.UserToken))
                    {
                        CheckSiteCollection(site);
                    }
                }
                catch (Exception)
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                    });
                }
                finally
                {
                    if (currentSite != null)
                        currentSite.Dispose();
                }
            }
        }
    }
}
