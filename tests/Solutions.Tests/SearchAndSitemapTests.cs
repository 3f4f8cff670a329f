/*
 * Tests the search and sitemap solutions and the stsadm extensions by running them in a host built
 * from farm XML. The search tests seed the gathering manager's UserAgent in the local machine
 * registry and toggle features through stsadm. They then compare registry values, crawl rule
 * entries and pages fetched with different User-Agent headers. The stsadm and sitemap tests each
 * build a farm through their class's Farm helper and run commands. They check console output, the
 * farm text, and the files the sitemap job serves once the host's timer has run it.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Solutions.Tests
{
    // Part 019: the crawler's user agent (in the registry, as MOSS search keeps it), NoIndex, crawl rules.
    public class SearchEnhancementsTests
    {
        /// <summary>
        /// Crawler is Robot with " Crawler" added before the closing parenthesis; activation turns
        /// the first into the second, and deactivation turns it back.
        /// </summary>
        const string Robot = "Mozilla/4.0 (compatible; MSIE 4.01; Windows NT; MS Search 5.0 Robot)";
        const string Crawler = "Mozilla/4.0 (compatible; MSIE 4.01; Windows NT; MS Search 5.0 Robot Crawler)";

        static RegistryKey GatheringManager()
        {
            // CreateSubKey opens the key or creates it when absent, so seeding works where the key
            // was never written; callers dispose of it through using.
            return Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Office Server\\12.0\\Search\\Global\\Gathering Manager");
        }

        [Fact]
        public void UserAgentBecomesACrawlerAndNoIndexHidesFromIt()
        {
            // Seeding the starting agent first makes the later equality checks independent of what
            // a previous run left in the registry.
            using (RegistryKey key = GatheringManager())
                key.SetValue("UserAgent", Robot);
            HostRun host = new HostRun();
            host.Run("stsadm", "-o", "activatefeature", "-name", "ChangeGathererUserAgent");
            using (RegistryKey key = GatheringManager())
                Assert.Equal(Crawler, key.GetValue("UserAgent"));

            File.WriteAllText(host.Web("page.aspx"), "<%@ Page Language=\"C#\" %><%@ Register Assembly=\"Weltevik.Solutions\" Namespace=\"Weltevik.Moss2007.SearchEnhancements\" TagPrefix=\"se\" %>"
                + "[<se:NoIndex runat=\"server\">moss</se:NoIndex>][<se:NoIndex runat=\"server\" OnlyMossSearch=\"false\">crawlers</se:NoIndex>]");
            // Without a User-Agent header both NoIndex controls render. With the changed search
            // agent only the default control hides its content; with another crawler's agent only
            // the control with OnlyMossSearch false hides it.
            Assert.Contains("[moss][crawlers]", host.Run("get", "http://localhost/page.aspx"));
            Assert.Contains("[][crawlers]", host.Run("get", "http://localhost/page.aspx", "User-Agent: " + Crawler));
            Assert.Contains("[moss][]", host.Run("get", "http://localhost/page.aspx", "User-Agent: Googlebot/2.1 (+http://www.google.com/bot.html)"));

            host.Run("stsadm", "-o", "deactivatefeature", "-name", "ChangeGathererUserAgent");
            using (RegistryKey key = GatheringManager())
                Assert.Equal(Robot, key.GetValue("UserAgent"));
        }

        [Fact]
        public void CrawlRulesFeatureAddsAndRemovesTheSevenExclusions()
        {
            HostRun host = new HostRun();
            host.Run("stsadm", "-o", "activatefeature", "-name", "PublishingCrawlRules", "-url", "http://localhost/");
            // Every one of the seven paths must appear as an exclusion rule that follows complex
            // URLs; deactivation then removes all crawl rules.
            foreach (string path in new[] { "*://*webfldr.aspx", "*://*mod-view.aspx*", "*://*my-sub.aspx*", "*://*allitems.aspx*", "*://*allforms.aspx*", "*://*/lists/*", "*://*DispForm.aspx*" })
                Assert.Contains("<CrawlRule Path=\"" + path + "\" Type=\"ExclusionRule\" FollowComplexUrls=\"true\" />", host.Farm);
            host.Run("stsadm", "-o", "deactivatefeature", "-name", "PublishingCrawlRules", "-url", "http://localhost/");
            Assert.DoesNotContain("<CrawlRule", host.Farm);
        }
    }

    // Part 021: stsadm extensions.
    public class StsadmExtensionsTests
    {
        static HostRun Farm()
        {
            // The root web's list template gallery holds one template file, Tasks.stp, whose
            // description and base type feed the list that gets created. The /sub and /sub/deeper
            // webs give the commands targets below the root, with locales 1033 and 1043.
            return new HostRun("<WebApplication Id='" + Guid.NewGuid() + "' Url='http://localhost/'><IisSettings Zone='Default' Path='web' /><Site Id='" + Guid.NewGuid() + "' Url='/'>"
                + "<Web Id='" + Guid.NewGuid() + "' Url='/' Locale='1033'><List Id='" + Guid.NewGuid() + "' Title='List Template Gallery' Url='_catalogs/lt' Template='DocumentLibrary'>"
                + "<Field Name='Title' /><Field Name='Description' /><Field Name='BaseType' /><Item ID='1' File='_catalogs/lt/Tasks.stp'><Value Name='Title'>Tasks</Value>"
                + "<Value Name='Description'>Things to do</Value><Value Name='BaseType'>GenericList</Value></Item></List><File Url='_catalogs/lt/Tasks.stp' Text='stp' /></Web>"
                + "<Web Id='" + Guid.NewGuid() + "' Url='/sub' Locale='1033' /><Web Id='" + Guid.NewGuid() + "' Url='/sub/deeper' Locale='1043' /></Site></WebApplication>");
        }

        [Fact]
        public void CreateListFromTemplateMakesTheList()
        {
            HostRun host = Farm();
            // The template is requested as tasks.STP, so the lookup ignores case. It is found from
            // the /sub web although the gallery sits in the root web.
            Assert.Contains("List succesfully created with the name 'Todo'", host.Run("stsadm", "-o", "createlistfromtemplate", "-url", "http://localhost/sub", "-stp", "tasks.STP", "-title", "Todo"));
            // The new list takes the template item's description and base type, and its URL is the
            // title under Lists.
            Assert.Contains("Title=\"Todo\" Description=\"Things to do\" Url=\"Lists/Todo\" Template=\"GenericList\"", host.Farm);
            Assert.Contains("Error! Listtemplate with name \"Nothing.stp\" not found", host.Run("stsadm", "-o", "createlistfromtemplate", "-url", "http://localhost/", "-stp", "Nothing.stp"));
            Assert.Contains("The 'stp' parameter was not specified.", host.Run("stsadm", "-o", "createlistfromtemplate", "-url", "http://localhost/"));
        }

        [Fact]
        public void SetRegionalSettingsChangesTheWebAndItsSubWebs()
        {
            HostRun host = Farm();
            // nl-NL maps to locale 1043 on /sub. The output reports /sub but not /sub/deeper, and
            // the root web keeps 1033.
            string output = host.Run("stsadm", "-o", "setregionalsettings", "-url", "http://localhost/sub", "-locale", "nl-NL");
            Assert.Contains("setting http://localhost/sub locale to ", output);
            Assert.DoesNotContain("/sub/deeper locale", output);
            Assert.Contains("done", output);
            Assert.Contains("Url=\"/sub\" Title=\"\" Locale=\"1043\"", host.Farm);
            Assert.Contains("Url=\"/\" Title=\"\" Locale=\"1033\"", host.Farm);
            // A missing locale parameter ends the command with a message naming the parameter.
            Assert.Contains("The 'locale' parameter was not specified.", host.Run("stsadm", "-o", "setregionalsettings", "-url", "http://localhost/"));
        }
    }

    // Part 024: XML sitemaps of the anonymously visible publishing pages.
    public class XmlSitemapTests
    {
        static HostRun Farm(string site = "/")
        {
            // The root web allows anonymous access and its Pages library grants anonymous viewing;
            // the private sub web does not, so its page must stay out of the sitemap. TrimEnd
            // turns the root site's "/" into an empty prefix, so the sub web URL becomes /private
            // rather than //private.
            return new HostRun("<WebApplication Id='" + Guid.NewGuid() + "' Url='http://localhost/'><IisSettings Zone='Default' Path='web' /><Site Id='" + Guid.NewGuid() + "' Url='" + site + "'>"
                + "<Web Id='" + Guid.NewGuid() + "' Url='" + site + "' AllowAnonymousAccess='true' WelcomePage='Pages/default.aspx'><Property Name='__PublishingFeatureActivated' Value='True' />"
                + "<List Id='" + Guid.NewGuid() + "' Title='Pages' Url='Pages' Template='DocumentLibrary' AnonymousPermMask64='ViewListItems, OpenItems'>"
                + "<Item ID='1' File='Pages/default.aspx'><Version Created='2026-03-02T00:00:00Z' Label='2.0' /><Version Created='2026-03-01T12:00:00Z' Label='1.0' /><Value Name='Modified' Type='System.DateTime'>03/02/2026 00:00:00</Value></Item>"
                + "<Item ID='2' File='Pages/news.aspx'><Value Name='Modified' Type='System.DateTime'>04/05/2026 00:00:00</Value></Item></List>"
                + "<File Url='Pages/default.aspx' Text='home' /><File Url='Pages/news.aspx' Text='news' /></Web>"
                + "<Web Id='" + Guid.NewGuid() + "' Url='" + site.TrimEnd('/') + "/private'><Property Name='__PublishingFeatureActivated' Value='True' /><List Id='" + Guid.NewGuid() + "' Title='Pages' Url='Pages' Template='DocumentLibrary'>"
                + "<Item ID='1' File='Pages/secret.aspx' /></List><File Url='Pages/secret.aspx' Text='secret' /></Web></Site></WebApplication>");
        }

        [Fact]
        public void ManagePageShowsAndSavesTheSettings()
        {
            HostRun host = Farm();
            const string page = "http://localhost/_layouts/Weltevik.Moss2007.XmlSitemapSolution/ManageXmlSitemap.aspx";
            // Before anything is saved, the form offers the web application's own address as the
            // host and shows the enable box unchecked.
            string shown = host.Run("get", page);
            Assert.Contains("value=\"http://localhost\"", shown);
            Assert.DoesNotContain("checked", shown);
            // Posting the box, a host and the save button stores both values as bag properties and
            // redisplays the box checked.
            string saved = host.Run("post", page, "cbEnabled=on", "tbSiteUrl=http://www.weltevik.example", "btnSave=Save");
            Assert.Contains("checked=\"checked\"", saved);
            Assert.Contains("<BagProperty Name=\"xmlsitemapenabled\" Value=\"True\" />", host.Farm);
            Assert.Contains("<BagProperty Name=\"xmlsitemapurl\" Value=\"http://www.weltevik.example\" />", host.Farm);
        }

        [Fact]
        public void JobWritesTheSitemapOfAnonymousPublishingPages()
        {
            HostRun host = Farm();
            // Activation registers the job definition and its daily schedule in the farm.
            host.Run("stsadm", "-o", "activatefeature", "-name", "XmlSitemapJob", "-url", "http://localhost/");
            Assert.Contains("Name=\"XmlSitemapJob2\" Title=\"XmlSitemapJobDefinition2\"", host.Farm);
            Assert.Contains("Schedule=\"Daily|0|0|6|0\"", host.Farm);
            Assert.Contains("Done.", host.Run("stsadm", "-o", "setxmlsitemap", "-url", "http://localhost/", "-enable", "-host", "http://www.weltevik.example"));
            // startxmlsitemap needs -url; with it, the job is queued as XmlSitemapJob2_now and
            // runs only when the host's timer is invoked.
            Assert.Contains("The \"url\" parameter was not specified.", host.Run("stsadm", "-o", "startxmlsitemap"));
            host.Run("stsadm", "-o", "startxmlsitemap", "-url", "http://localhost/");
            Assert.Contains("Running XmlSitemapJob2_now", host.Run("timer"));

            string sitemap = host.Run("get", "http://localhost/sitemap.0.xml").Replace("\r", "");
            // The welcome page gets priority 1.0 and a daily change frequency, while other pages
            // get 0.5 and no changefreq. lastmod is the date part of each item's Modified value,
            // and every location uses the configured host.
            Assert.Contains("<url>\n    <loc>http://www.weltevik.example/Pages/default.aspx</loc>\n    <lastmod>2026-03-02</lastmod>\n    <changefreq>daily</changefreq>\n    <priority>1.0</priority>\n  </url>", sitemap);
            Assert.Contains("<url>\n    <loc>http://www.weltevik.example/Pages/news.aspx</loc>\n    <lastmod>2026-04-05</lastmod>\n    <priority>0.5</priority>\n  </url>", sitemap);
            Assert.DoesNotContain("secret", sitemap);
            // The index served at the site root points to the single sitemap file under the same
            // host.
            Assert.Contains("<loc>http://www.weltevik.example/sitemap.0.xml</loc>", host.Run("get", "http://localhost/sitemapindex.xml"));

            host.Run("stsadm", "-o", "deactivatefeature", "-name", "XmlSitemapJob", "-url", "http://localhost/");
            Assert.DoesNotContain("<JobDefinition", host.Farm);
        }

        [Fact]
        public void JobWithoutAHostLinksFromTheSiteCollectionsUrl()
        {
            // With the site collection at /sites/a and no -host given, locations fall back to the
            // site collection's own URL.
            HostRun host = Farm("/sites/a");
            host.Run("stsadm", "-o", "activatefeature", "-name", "XmlSitemapJob", "-url", "http://localhost/");
            host.Run("stsadm", "-o", "setxmlsitemap", "-url", "http://localhost/sites/a", "-enable");
            host.Run("stsadm", "-o", "startxmlsitemap", "-url", "http://localhost/sites/a");
            host.Run("timer");
            Assert.Contains("<loc>http://localhost/sites/a/Pages/news.aspx</loc>", host.Run("get", "http://localhost/sites/a/sitemap.0.xml"));
            Assert.Contains("<loc>http://localhost/sites/a/sitemap.0.xml</loc>", host.Run("get", "http://localhost/sites/a/sitemapindex.xml"));
        }
    }
}
