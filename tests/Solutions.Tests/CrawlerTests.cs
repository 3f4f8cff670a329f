/*
 * Holds two test classes, and each builds a host from farm XML. The dead link checker tests write
 * three pages under the web root. One links to a page that exists and to a missing one, and shows
 * an image pointing at a page that answers 203. They then activate the list and job features,
 * serve the host on a free port and run the timer or the check page. Finally they read the
 * BrokenLinks list back from the farm XML. The content copy tests put a moderated document library
 * in a source web application and a copy definition row in a localhost web application. They run
 * the job or the page and decode the copied files found in the destination.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Solutions.Tests
{
    // Part 007: the dead link checker crawls the site collection served by the host and keeps the broken links in a list.
    public class DeadLinkCheckerTests
    {
        // The site collection at the path ("" the root, or e.g. "sites/a/") with its pages.
        static HostRun Site(int port, string path = "")
        {
            // The site and its root web share the path without its trailing slash, so 'sites/a/'
            // becomes '/sites/a' and '' becomes '/'.
            HostRun host = new HostRun("<WebApplication Id='" + Guid.NewGuid() + "' Url='http://127.0.0.1:" + port + "/'><IisSettings Zone='Default' Path='web' />"
                + "<Site Id='" + Guid.NewGuid() + "' Url='/" + path.TrimEnd('/') + "'><Web Id='" + Guid.NewGuid() + "' Url='/" + path.TrimEnd('/') + "' /></Site></WebApplication>");
            // The folder for a sub-path has to exist before the pages are written into it.
            Directory.CreateDirectory(host.Web(path));
            // default.aspx links to ok.aspx and missing.aspx by relative URLs and to odd.aspx by
            // an absolute img src. The crawler therefore has to resolve both forms, and every
            // broken link it finds has this page as its referer.
            File.WriteAllText(host.Web(path + "default.aspx"), "<%@ Page Language=\"C#\" %><html><body><a href=\"ok.aspx\">ok</a> <a href=\"missing.aspx\">missing</a> <img src=\"http://127.0.0.1:" + port + "/" + path + "odd.aspx\" /></body></html>");
            File.WriteAllText(host.Web(path + "ok.aspx"), "<%@ Page Language=\"C#\" %><html><body>fine</body></html>");
            // odd.aspx answers 203, which is a success code other than 200. The tests still expect
            // it to be listed, with its status description as the problem.
            File.WriteAllText(host.Web(path + "odd.aspx"), "<%@ Page Language=\"C#\" %><% Response.StatusCode = 203; Response.StatusDescription = \"Non-Authoritative Information\"; %>odd");
            // The list feature and the job feature are activated separately, and only the job
            // feature is deactivated in the first test.
            host.Run("stsadm", "-o", "activatefeature", "-name", "DeadLinkChecker", "-url", "http://127.0.0.1:" + port + "/" + path);
            host.Run("stsadm", "-o", "activatefeature", "-name", "DeadLinkCheckerJob", "-url", "http://127.0.0.1:" + port + "/" + path);
            return host;
        }

        /// <summary>
        /// Turns each BrokenLinks item into its values joined with '|' in stored order, which the
        /// tests expect to be url|referer|problem. Modified is left out so the result doesn't
        /// depend on when the job ran. The call throws unless exactly one list has that title.
        /// </summary>
        static string[] BrokenLinks(HostRun host)
        {
            XElement list = XElement.Parse(host.Farm).Descendants("List").Single(l => (string)l.Attribute("Title") == "BrokenLinks");
            return list.Elements("Item").Select(i => string.Join("|", i.Elements("Value").Where(v => (string)v.Attribute("Name") != "Modified").Select(v => v.Value))).ToArray();
        }

        [Fact]
        public void FeaturesMakeTheListAndScheduleTheJob()
        {
            int port = HostRun.FreePort();
            HostRun host = Site(port);
            XElement list = XElement.Parse(host.Farm).Descendants("List").Single(l => (string)l.Attribute("Title") == "BrokenLinks");
            Assert.Equal("Lists/BrokenLinks", (string)list.Attribute("Url"));
            // The list's fields must be present in this order.
            Assert.Equal(new[] { "Title", "Referer", "Problem" }, list.Elements("Field").Select(f => (string)f.Attribute("Name")));
            Assert.Contains("Name=\"DeadLinkChecker\" Title=\"Dead Link Checker\"", host.Farm);
            // The job runs every five minutes, which the farm XML records as 'Minute|5'.
            Assert.Contains("Schedule=\"Minute|5\"", host.Farm);
            // Deactivating the job feature leaves no job definition in the farm.
            host.Run("stsadm", "-o", "deactivatefeature", "-name", "DeadLinkCheckerJob", "-url", "http://127.0.0.1:" + port + "/");
            Assert.DoesNotContain("<JobDefinition", host.Farm);
        }

        [Fact]
        public void JobRecordsEachBrokenLinkWithItsProblem()
        {
            int port = HostRun.FreePort();
            HostRun host = Site(port);
            // The timer runs inside the using block so that the crawler can fetch the pages the
            // host serves on the port.
            using (host.Serve(port))
                Assert.Contains("Running DeadLinkChecker", host.Run("timer"));
            string root = "http://127.0.0.1:" + port + "/";
            // ok.aspx is absent because it answered normally. The missing page's problem is the
            // WebException message for a 404, while the 203 page's problem is its status
            // description.
            Assert.Equal(new[] { root + "missing.aspx|" + root + "|The remote server returned an error: (404) Not Found.", root + "odd.aspx|" + root + "|Non-Authoritative Information" }, BrokenLinks(host));
        }

        [Fact]
        public void CheckPageRunsTheJobNowAndFixedLinksGo()
        {
            int port = HostRun.FreePort();
            HostRun host = Site(port);
            string page = "http://127.0.0.1:" + port + "/_layouts/DeadLinkChecker/CheckForDeadLinks.aspx";
            using (host.Serve(port))
            {
                // The first timer run records missing.aspx and odd.aspx. The site is then changed
                // so that missing.aspx exists and ok.aspx is gone.
                host.Run("timer");
                File.WriteAllText(host.Web("missing.aspx"), "<%@ Page Language=\"C#\" %>here now");
                File.Delete(host.Web("ok.aspx"));
                // The check page links to the default view of the BrokenLinks list.
                Assert.Contains("<a id=\"hlBrokenLinks\" href=\"/Lists/BrokenLinks/AllItems.aspx\">", host.Run("get", page));
                // Posting Check now runs the check while the host is still serving. The answer is
                // a script that reloads the same page.
                Assert.Contains("window.location.replace(\"" + page + "\")", host.Run("post", page, "btnCheck=Check now"));
            }
            string root = "http://127.0.0.1:" + port + "/";
            // After the rerun the fixed missing.aspx is gone from the list and the deleted ok.aspx
            // is listed with a 404. It comes after odd.aspx, which is still broken.
            Assert.Equal(new[] { root + "odd.aspx|" + root + "|Non-Authoritative Information", root + "ok.aspx|" + root + "|The remote server returned an error: (404) Not Found." }, BrokenLinks(host));
        }

        [Fact]
        public void SiteCollectionBelowTheRootGetsItsListOnceItsPageAndItsBrokenLinks()
        {
            int port = HostRun.FreePort();
            HostRun host = Site(port, "sites/a/");
            string site = "http://127.0.0.1:" + port + "/sites/a/";
            // The list feature is activated a second time on the same site collection. BrokenLinks
            // uses Single, so a second list would make it throw.
            host.Run("stsadm", "-o", "activatefeature", "-name", "DeadLinkChecker", "-url", site);
            // The list link carries the site collection's server-relative prefix /sites/a/.
            Assert.Contains("<a id=\"hlBrokenLinks\" href=\"/sites/a/Lists/BrokenLinks/AllItems.aspx\">", host.Run("get", site + "_layouts/DeadLinkChecker/CheckForDeadLinks.aspx"));
            using (host.Serve(port))
                host.Run("timer");
            // The broken URLs and their referer both keep the /sites/a/ path.
            Assert.Equal(new[] { site + "missing.aspx|" + site + "|The remote server returned an error: (404) Not Found.", site + "odd.aspx|" + site + "|Non-Authoritative Information" }, BrokenLinks(host));
        }
    }

    // Part 004: content copy reads another farm's list through Lists.asmx and copies its approved files.
    public class ContentCopyTests
    {
        static HostRun Farms(int port)
        {
            HostRun host = new HostRun("<WebApplication Id='" + Guid.NewGuid() + "' Url='http://127.0.0.1:" + port + "/'><IisSettings Zone='Default' Path='source' />"
                + "<Site Id='" + Guid.NewGuid() + "' Url='/'><Web Id='" + Guid.NewGuid() + "' Url='/'>"
                + "<List Id='" + Guid.NewGuid() + "' Title='Docs' Url='Docs' Template='DocumentLibrary' EnableModeration='true'>"
                + Item(1, "Docs/a.txt", 0) + Item(2, "Docs/draft.txt", 3) + Item(3, "Docs/sub/b.txt", 0) + Item(4, "Docs/c.png", 0) + "</List><Folder Url='Docs/sub' />"
                + "<File Url='Docs/a.txt' Text='Alpha' /><File Url='Docs/draft.txt' Text='Draft' /><File Url='Docs/sub/b.txt' Text='Beta' /><File Url='Docs/c.png'>iVBORw0KGgr//g==</File></Web></Site></WebApplication>"
                + "<WebApplication Id='" + Guid.NewGuid() + "' Url='http://localhost/'><IisSettings Zone='Default' Path='web' />"
                + "<Site Id='" + Guid.NewGuid() + "' Url='/'><Web Id='" + Guid.NewGuid() + "' Url='/'><List Id='" + Guid.NewGuid() + "' Title='Docs' Url='Docs' Template='DocumentLibrary' /></Web></Site></WebApplication>");
            host.Run("stsadm", "-o", "activatefeature", "-name", "ContentCopy", "-url", "http://localhost/");
            host.Run("stsadm", "-o", "activatefeature", "-name", "ContentCopyJob", "-url", "http://localhost/");
            // The definition gives the source site URL, the list name and '/' as the destination
            // site. User name, password and domain are left unset.
            host.Change(farm => List(farm, "ContentCopy").Add(new XElement("Item", new XAttribute("ID", 1), Value("Title", "Docs"),
                Value("ContentCopy_SourceFullSiteUrl", "http://127.0.0.1:" + port + "/"), Value("ContentCopy_SourceListName", "Docs"), Value("ContentCopy_DestSiteUrl", "/"))));
            return host;
        }

        static string Item(int id, string file, int status)
        {
            // Every item starts with the same Modified time. A later copy can then tell a changed
            // file only by a newer Modified value.
            return "<Item ID='" + id + "' File='" + file + "'><Value Name='_ModerationStatus' Type='System.Int32'>" + status + "</Value><Value Name='Modified' Type='System.DateTime'>01/01/2026 10:00:00</Value></Item>";
        }

        static XElement Value(string name, string value) { return new XElement("Value", new XAttribute("Name", name), value); }

        /// <summary>
        /// Last returns the matching list that comes latest in document order. That list sits in
        /// the destination web application, which is the second one in the farm XML.
        /// </summary>
        static XElement List(XElement farm, string title) { return farm.Descendants("List").Last(l => (string)l.Attribute("Title") == title); }

        /// <summary>
        /// Looks up a file in the last web application, which is the destination, and decodes its
        /// element text from base64 as UTF-8. It returns null when no file has that URL, which is
        /// how an uncopied file shows up, and it throws when several files match.
        /// </summary>
        static string Copied(HostRun host, string url)
        {
            XElement file = XElement.Parse(host.Farm).Elements("WebApplication").Last().Descendants("File").SingleOrDefault(f => (string)f.Attribute("Url") == url);
            return file == null ? null : System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(file.Nodes().OfType<XText>().First().Value));
        }

        [Fact]
        public void FeaturesMakeTheDefinitionListAndScheduleTheJob()
        {
            HostRun host = Farms(HostRun.FreePort());
            XElement list = List(XElement.Parse(host.Farm), "ContentCopy");
            Assert.Equal("Lists/ContentCopy", (string)list.Attribute("Url"));
            // The definition list has exactly one content type, and its fields come in this order.
            Assert.Equal(new[] { "ContentCopyDefinition" }, list.Elements("ContentType").Select(c => (string)c.Attribute("Name")));
            Assert.Equal(new[] { "Title", "ContentCopy_SourceFullSiteUrl", "ContentCopy_SourceUserName", "ContentCopy_SourcePassword", "ContentCopy_SourceDomain", "ContentCopy_SourceListName", "ContentCopy_DestSiteUrl" },
                list.Elements("Field").Select(f => (string)f.Attribute("Name")));
            Assert.Contains("Name=\"ContentCopy\" Title=\"ContentCopy Deployment\"", host.Farm);
        }

        [Fact]
        public void FeatureAndPageFindTheListOfASiteCollectionBelowTheRoot()
        {
            // This farm has a site collection at /sites/a and none at the root, so the feature has
            // to find its web from the URL's path.
            HostRun host = new HostRun("<WebApplication Id='" + Guid.NewGuid() + "' Url='http://localhost/'><IisSettings Zone='Default' Path='web' />"
                + "<Site Id='" + Guid.NewGuid() + "' Url='/sites/a'><Web Id='" + Guid.NewGuid() + "' Url='/sites/a' /></Site></WebApplication>");
            host.Run("stsadm", "-o", "activatefeature", "-name", "ContentCopy", "-url", "http://localhost/sites/a");
            // The feature is activated twice, and the assertion below requires that the list still
            // exists only once.
            host.Run("stsadm", "-o", "activatefeature", "-name", "ContentCopy", "-url", "http://localhost/sites/a");
            Assert.Single(XElement.Parse(host.Farm).Descendants("List"), l => (string)l.Attribute("Title") == "ContentCopy");
            // The page's list link keeps the id hlBrokenLinks and points at the ContentCopy list
            // under /sites/a.
            Assert.Contains("<a id=\"hlBrokenLinks\" href=\"/sites/a/Lists/ContentCopy/AllItems.aspx\">", host.Run("get", "http://localhost/sites/a/_layouts/ContentCopy/ContentCopy.aspx"));
        }

        [Fact]
        public void JobCopiesApprovedFilesAndPageCopiesNewerOnesAgain()
        {
            int port = HostRun.FreePort();
            HostRun host = Farms(port);
            using (host.Serve(port))
            {
                // The first run copies the three approved files and keeps the subfolder. It skips
                // the draft, which has status 3.
                Assert.Contains("Running ContentCopy", host.Run("timer"));
                Assert.Equal("Alpha", Copied(host, "Docs/a.txt"));
                Assert.Equal("Beta", Copied(host, "Docs/sub/b.txt"));
                Assert.Null(Copied(host, "Docs/draft.txt"));
                // The png's stored text must equal the source text, which is compared as it
                // stands.
                Assert.Equal("iVBORw0KGgr//g==", XElement.Parse(host.Farm).Elements("WebApplication").Last().Descendants("File").Single(f => (string)f.Attribute("Url") == "Docs/c.png").Nodes().OfType<XText>().First().Value);
                // The folder is recorded in lower case as docs/sub, while the files keep their
                // Docs/ URLs.
                Assert.Contains("<Folder Url=\"docs/sub\" />", host.Farm);

                // Both text files change in the source, but only item 1 (a.txt) gets a newer
                // Modified time. The later assertions expect a.txt updated and b.txt left at Beta,
                // so a file whose Modified hasn't advanced isn't copied again.
                host.Change(farm =>
                {
                    XElement source = farm.Elements("WebApplication").First();
                    source.Descendants("File").Single(f => (string)f.Attribute("Url") == "Docs/a.txt").SetValue(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Alpha 2")));
                    source.Descendants("File").Single(f => (string)f.Attribute("Url") == "Docs/sub/b.txt").SetValue(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Beta 2")));
                    source.Descendants("Item").First().Elements("Value").Single(v => (string)v.Attribute("Name") == "Modified").SetValue("02/01/2026 10:00:00");
                });
                string page = "http://localhost/_layouts/ContentCopy/ContentCopy.aspx";
                Assert.Contains("<a id=\"hlBrokenLinks\" href=\"/Lists/ContentCopy/AllItems.aspx\">", host.Run("get", page));
                // Copy now runs the copy during the post and answers with a script that reloads
                // the page.
                Assert.Contains("window.location.replace(\"" + page + "\")", host.Run("post", page, "btnCheck=Copy now"));
            }
            Assert.Equal("Alpha 2", Copied(host, "Docs/a.txt"));
            Assert.Equal("Beta", Copied(host, "Docs/sub/b.txt"));
        }

        [Fact]
        public void JobGoesOnPastARowWhoseCopyFails()
        {
            int port = HostRun.FreePort();
            HostRun host = Farms(port);
            // A second definition names a list called Gone, which the source doesn't have. The
            // copy for that row fails, yet the first row's files are still copied.
            host.Change(farm => List(farm, "ContentCopy").Add(new XElement("Item", new XAttribute("ID", 2), Value("Title", "Gone"),
                Value("ContentCopy_SourceFullSiteUrl", "http://127.0.0.1:" + port + "/"), Value("ContentCopy_SourceListName", "Gone"), Value("ContentCopy_DestSiteUrl", "/"))));
            using (host.Serve(port))
                host.Run("timer");
            Assert.Equal("Alpha", Copied(host, "Docs/a.txt"));
        }
    }
}
