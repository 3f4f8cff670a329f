/*
 * Tests the dependency spider against an anonymous site collection. Its Pages library holds a page
 * linking to a stylesheet, a missing page and a missing image, plus an unlinked page, the
 * stylesheet and an aspx page that renders the quick access menu. Spidered saves the configuration
 * through its page and runs the timer while the host serves the port. The tests then read the
 * stored map and the DependencyReport list from the farm XML, or fetch the status, referers and
 * dependencies pages. Other tests cover job scheduling, the start command, a failing second site
 * collection, files in subfolders, validation messages and the editing-menu button feature.
 */
using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Xunit;

namespace Solutions.Tests
{
    // Part 027: the dependency spider maps an anonymous site collection served by the host and reports its broken links.
    public class DependencySpiderTests
    {
        /// <summary>
        /// The solution's layouts folder, relative to a site URL. The tests append page names to
        /// it.
        /// </summary>
        const string Layouts = "_layouts/Weltevik.Wss3.DependencySpiderSolution/";

        static HostRun Site(int port)
        {
            // This aspx page renders the quick access menu control, so the Dependencies button can
            // appear in its output once that feature is active.
            string page = "<%@ Page Language=\"C#\" %><%@ Register TagPrefix=\"pc\" Namespace=\"Microsoft.SharePoint.Publishing.WebControls\" Assembly=\"Microsoft.SharePoint\" %><html><body><pc:QuickAccessMenu runat=\"server\" /></body></html>";
            // The web allows anonymous access and the library grants anonymous ViewListItems.
            HostRun host = new HostRun("<WebApplication Id='" + Guid.NewGuid() + "' Url='http://127.0.0.1:" + port + "/'><IisSettings Zone='Default' Path='web' />"
                + "<Site Id='" + Guid.NewGuid() + "' Url='/'><Web Id='" + Guid.NewGuid() + "' Url='/' AllowAnonymousAccess='true'>"
                + "<List Id='" + Guid.NewGuid() + "' Title='Pages' Url='Pages' Template='DocumentLibrary' AnonymousPermMask64='ViewListItems'>"
                + "<Item ID='1' File='Pages/home.htm' /><Item ID='2' File='Pages/lonely.htm' /><Item ID='3' File='Pages/style.css' /><Item ID='4' File='Pages/page.aspx' /></List>"
                + "<Folder Url='_catalogs/masterpage/Editing Menu' /><File Url='_catalogs/masterpage/Editing Menu/CustomQuickAccess.xml' Text='&lt;Console /&gt;' />"
                + "<File Url='Pages/home.htm' Text=\"&lt;html&gt;&lt;head&gt;&lt;link rel='stylesheet' href='style.css'/&gt;&lt;/head&gt;&lt;body&gt;&lt;a href='missing.htm'&gt;gone&lt;/a&gt;&lt;img src='pic.png'/&gt;&lt;/body&gt;&lt;/html&gt;\" />"
                + "<File Url='Pages/lonely.htm' Text='&lt;html&gt;&lt;body&gt;alone" + new string(' ', 2048) + "&lt;/body&gt;&lt;/html&gt;' /><File Url='Pages/style.css' Text='body{}' />"
                + "<File Url='Pages/page.aspx' Text='" + WebUtility.HtmlEncode(page) + "' /></Web></Site></WebApplication>");
            host.Run("stsadm", "-o", "activatefeature", "-name", "DependencySpiderJob", "-url", "http://127.0.0.1:" + port + "/");
            host.Run("stsadm", "-o", "activatefeature", "-name", "DependencySpider", "-url", "http://127.0.0.1:" + port + "/");
            return host;
        }

        /// <summary>
        /// Builds the site and applies an optional edit to the farm XML. It then saves the
        /// configuration with the spider and map enabled and the report list at the site root. Last
        /// it runs one timer pass while serving the port, and the assertion fails if the daily job
        /// didn't run.
        /// </summary>
        static HostRun Spidered(int port, Action<XElement> change = null)
        {
            HostRun host = Site(port);
            if (change != null)
                host.Change(change);
            host.Run("post", "http://127.0.0.1:" + port + "/" + Layouts + "DependencySpiderConfiguration.aspx", "cbEnabled=on", "cbStoreMap=on", "cbSpiderEnabled=on",
                "selReportingList=http://127.0.0.1:" + port + "/", "btnSave=Save");
            using (host.Serve(port))
                Assert.Contains("Running DependencySpiderJob", host.Run("timer"));
            return host;
        }

        static string[] Reported(HostRun host)
        {
            // Returns the ErrorUrlText of each report item in list order. Single throws if the
            // list is missing or if an item has no such value.
            XElement list = XElement.Parse(host.Farm).Descendants("List").Single(l => (string)l.Attribute("Title") == "DependencyReport");
            return list.Elements("Item").Select(i => (string)i.Elements("Value").Single(v => (string)v.Attribute("Name") == "ErrorUrlText")).ToArray();
        }

        static string Property(HostRun host, string name)
        {
            // Bag property names are stored in lower case, so the name is lowered before matching.
            // It returns null when the property is unset and throws when more than one web holds
            // it.
            return XElement.Parse(host.Farm).Descendants("BagProperty").Where(p => (string)p.Attribute("Name") == name.ToLowerInvariant()).Select(p => (string)p.Attribute("Value")).SingleOrDefault();
        }

        [Fact]
        public void FeaturesAndStartCommandScheduleAndRemoveTheJobs()
        {
            int port = HostRun.FreePort();
            HostRun host = Site(port);
            // Activation alone schedules the daily job and sets Enabled and StoreMap to True.
            Assert.Contains("Name=\"DependencySpiderJob\" Title=\"Dependency spider Checker\"", host.Farm);
            Assert.Contains("Schedule=\"Daily|0|0|23|59\"", host.Farm);
            Assert.Equal("True", Property(host, "DependencySpider.Enabled"));
            Assert.Equal("True", Property(host, "DependencySpider.StoreMap"));
            // Without -url the start command reports the missing parameter and schedules nothing.
            Assert.Contains("The \"url\" parameter was not specified.", host.Run("stsadm", "-o", "startdependencyspider"));
            Assert.DoesNotContain("DependencySpiderJob_now", host.Farm);
            // With -url it adds a one-off job with the _now suffix beside the daily one.
            host.Run("stsadm", "-o", "startdependencyspider", "-url", "http://127.0.0.1:" + port + "/");
            Assert.Contains("Name=\"DependencySpiderJob_now\"", host.Farm);
            // Deactivating the job feature removes both the daily job and the one-off job.
            host.Run("stsadm", "-o", "deactivatefeature", "-name", "DependencySpiderJob", "-url", "http://127.0.0.1:" + port + "/");
            Assert.DoesNotContain("<JobDefinition", host.Farm);
        }

        [Fact]
        public void JobStoresTheMapAndReportsBrokenLinksUntilFixed()
        {
            int port = HostRun.FreePort();
            HostRun host = Spidered(port);
            string root = "http://127.0.0.1:" + port + "/Pages/";
            // The stored map is the farm's only persisted object, and Single throws if there is
            // none or more than one.
            XElement map = XElement.Parse(host.Farm).Descendants("PersistedObject").Single();
            Assert.Equal("6", map.Elements("Field").Single(f => (string)f.Attribute("Name") == "SpideredItemCount").Value);
            Assert.Equal("2241", map.Elements("Field").Single(f => (string)f.Attribute("Name") == "SpideredData").Value);
            // Only the missing page and the missing image are reported, because the stylesheet
            // exists.
            Assert.Equal(new[] { root + "missing.htm", root + "pic.png" }, Reported(host));
            XElement list = XElement.Parse(host.Farm).Descendants("List").Single(l => (string)l.Attribute("Title") == "DependencyReport");
            Assert.Contains(list.Elements("Field"), f => (string)f.Attribute("Name") == "ErrorFileType");
            // Among views whose titles start with Broken or Error, the report list has exactly
            // these three in this order.
            Assert.Equal(new[] { "Broken links", "Error resources", "Error images" }, list.Elements("View").Select(v => (string)v.Attribute("Title")).Where(t => t.StartsWith("Broken") || t.StartsWith("Error")));

            // Adding missing.htm to the web fixes that link. The run started by the command
            // appears in the timer output as the _now job.
            host.Change(farm => farm.Descendants("Web").First().Add(new XElement("File", new XAttribute("Url", "Pages/missing.htm"), new XAttribute("Text", "back"))));
            host.Run("stsadm", "-o", "startdependencyspider", "-url", "http://127.0.0.1:" + port + "/");
            using (host.Serve(port))
                Assert.Contains("Running DependencySpiderJob_now", host.Run("timer"));
            // The fixed link leaves the report, while pic.png stays in it.
            Assert.Equal(new[] { root + "pic.png" }, Reported(host));

            // Deactivating the main feature clears the Enabled property and removes the stored
            // map.
            host.Run("stsadm", "-o", "deactivatefeature", "-name", "DependencySpider", "-url", "http://127.0.0.1:" + port + "/");
            Assert.Null(Property(host, "DependencySpider.Enabled"));
            Assert.DoesNotContain("<PersistedObject", host.Farm);
        }

        [Fact]
        public void PagesShowStatusReferersAndDependencies()
        {
            int port = HostRun.FreePort();
            HostRun host = Spidered(port);
            string site = "http://127.0.0.1:" + port + "/", root = site + "Pages/";
            using (host.Serve(port))
            {
                string status = host.Run("get", site + Layouts + "DependencySpiderJobStatus.aspx");
                Assert.Contains("<span id=\"lblSpiderCount\">6</span>", status);
                Assert.Contains("<span id=\"lblSpiderData\">2</span>", status);
                Assert.Contains(root + "lonely.htm", status);
                // The Referers link carries the broken URL, percent-encoded with lower-case hex,
                // as its Url query value.
                Assert.Contains("href=\"UrlReferers.aspx?Url=http%3a%2f%2f127.0.0.1%3a" + port + "%2fPages%2fmissing.htm\">Referers", status);

                // home.htm links to both missing.htm and style.css and must be the first referer
                // shown. lonely.htm has no referer, so searching for it must not show home.htm.
                string referer = "<a id=\"rptReferers_ctl01_hyperlink_0\" href=\"" + root + "home.htm\">";
                Assert.Contains(referer, host.Run("get", site + Layouts + "UrlReferers.aspx?Url=" + root + "missing.htm"));
                // Posting the URL to the search form finds the same referer as passing it in the
                // query string.
                Assert.Contains(referer, host.Run("post", site + Layouts + "UrlReferers.aspx", "tbUrl=" + root + "style.css", "btnSearch=Search"));
                Assert.DoesNotContain(referer, host.Run("post", site + Layouts + "UrlReferers.aspx", "tbUrl=" + root + "lonely.htm", "btnSearch=Search"));

                string dependencies = host.Run("get", site + Layouts + "PageDependencies.aspx?ItemUrl=/Pages/home.htm");
                // Each dependency of home.htm is listed by kind (Css, Image or Hyperlink). Links
                // whose target failed get the error class.
                Assert.Contains("<LI class=\"Css\">Link: <a href=\"" + root + "style.css\">", dependencies);
                Assert.Contains("<LI class=\"Image\">Link: <a class=\"error\" href=\"" + root + "pic.png\">", dependencies);
                Assert.Contains("<LI class=\"Hyperlink\">Link: <a class=\"error\" href=\"" + root + "missing.htm\">", dependencies);
            }
        }

        [Fact]
        public void AFailingSiteCollectionLeavesTheOthersToTheJob()
        {
            int port = HostRun.FreePort();
            // A second site collection is enabled through lowercase bag properties but reports to
            // /sites/gone, which doesn't exist. The root site's report must still be filled.
            HostRun host = Spidered(port, farm => farm.Descendants("Site").First().AddAfterSelf(XElement.Parse("<Site Id='" + Guid.NewGuid() + "' Url='/sites/two'><Web Id='" + Guid.NewGuid()
                + "' Url='/sites/two'><BagProperty Name='dependencyspider.enabled' Value='True' /><BagProperty Name='dependencyspider.report' Value='http://127.0.0.1:" + port + "/sites/gone' /></Web></Site>")));
            Assert.Equal(new[] { "http://127.0.0.1:" + port + "/Pages/missing.htm", "http://127.0.0.1:" + port + "/Pages/pic.png" }, Reported(host));
        }

        [Fact]
        public void FilesInSubfoldersAreMappedAndCrawledUrlsShownAsText()
        {
            int port = HostRun.FreePort();
            HostRun host = Spidered(port, farm =>
            {
                // Adds a file in a Pages/sub folder with a link whose URL contains markup and with
                // a mailto link.
                farm.Descendants("List").First().Add(new XElement("Item", new XAttribute("ID", "5"), new XAttribute("File", "Pages/sub/deep.htm")));
                farm.Descendants("Web").First().Add(new XElement("File", new XAttribute("Url", "Pages/sub/deep.htm"), new XAttribute("Text", "<a href='new<b>.htm'>new</a><a href='mailto:web@example.com'>mail</a>")));
            });
            string site = "http://127.0.0.1:" + port + "/", sub = site + "Pages/sub/";
            using (host.Serve(port))
            {
                string status = host.Run("get", site + Layouts + "DependencySpiderJobStatus.aspx");
                // The library now holds five items, the four original files plus deep.htm in sub.
                Assert.Contains("<span id=\"lblIndexerCount\">5</span>", status);
                Assert.Contains("<li>" + sub + "deep.htm</li>", status);
                // The crawled URL keeps its '<b>' as HTML-encoded text.
                Assert.Contains("<li>" + sub + "new&lt;b&gt;.htm (", status);
                string dependencies = host.Run("get", site + Layouts + "PageDependencies.aspx?ItemUrl=/Pages/sub/deep.htm");
                Assert.Contains("\">" + sub + "new&lt;b&gt;.htm (", dependencies);
                // The mailto link is listed with the unknown class and no href.
                Assert.Contains("<LI class=\"Hyperlink\">Link: <a class=\"unknown\">mailto:web@example.com</a>", dependencies);
            }
        }

        [Fact]
        public void ConfigurationPageSavesTheSettingsAndSaysWhatIsWrong()
        {
            int port = HostRun.FreePort();
            HostRun host = Site(port);
            string page = "http://127.0.0.1:" + port + "/" + Layouts + "DependencySpiderConfiguration.aspx";
            string shown = host.Run("get", page);
            // By default StoreMap is checked and SpiderEnabled is not.
            Assert.Contains("<input id=\"cbStoreMap\" type=\"checkbox\" name=\"cbStoreMap\" checked=\"checked\" />", shown);
            Assert.Contains("<input id=\"cbSpiderEnabled\" type=\"checkbox\" name=\"cbSpiderEnabled\" />", shown);
            // Leaving Enabled and StoreMap unchecked stores False for both. A report list given as
            // '/' is stored as the full site URL.
            host.Run("post", page, "cbSpiderEnabled=on", "selReportingList=/", "tbExcludeCrawlRules=\\.css$", "tbIncludeCrawlRules=Pages", "btnSave=Save");
            Assert.Equal("False", Property(host, "DependencySpider.Enabled"));
            Assert.Equal("False", Property(host, "DependencySpider.StoreMap"));
            Assert.Equal("True", Property(host, "DependencySpider.SpiderEnabled"));
            Assert.Equal("http://127.0.0.1:" + port + "/", Property(host, "DependencySpider.Report"));
            Assert.Equal("\\.css$", Property(host, "DependencySpider.Exclude"));
            Assert.Equal("Pages", Property(host, "DependencySpider.Include"));

            // A report URL that matches no site collection is rejected with a message that names
            // it.
            Assert.Contains("The Url '/sites/nowhere' does not seem valid", host.Run("post", page, "selReportingList=/sites/nowhere", "btnSave=Save"));
            // An exclude rule that isn't a valid regular expression is rejected with a parse error
            // that quotes the rule.
            Assert.Contains("Failed parsing CrawlRule: [unclosed.", host.Run("post", page, "tbExcludeCrawlRules=[unclosed", "btnSave=Save"));
        }

        [Fact]
        public void EditingMenuButtonOpensTheCurrentPagesDependencies()
        {
            int port = HostRun.FreePort();
            HostRun host = Site(port);
            string page = "http://127.0.0.1:" + port + "/Pages/page.aspx";
            // The expected button opens the dependencies page for the current page's
            // server-relative URL in encoded form, with the quotes encoded as &#39;.
            string button = "window.open(&#39;/" + Layouts + "PageDependencies.aspx?ItemUrl=%2fPages%2fpage.aspx&#39;);\">Dependencies</a>";
            Assert.DoesNotContain(button, host.Run("get", page));
            host.Run("stsadm", "-o", "activatefeature", "-name", "DependencyQuickAccessButton", "-url", "http://127.0.0.1:" + port + "/");
            Assert.Contains(button, host.Run("get", page));
            host.Run("stsadm", "-o", "deactivatefeature", "-name", "DependencyQuickAccessButton", "-url", "http://127.0.0.1:" + port + "/");
            Assert.DoesNotContain(button, host.Run("get", page));
            // Deactivation also removes the button's definition file from the farm.
            Assert.DoesNotContain(XElement.Parse(host.Farm).Descendants("File"), f => ((string)f.Attribute("Url")).EndsWith("DependenciesQuickAccessButton.xml"));
        }
    }
}
