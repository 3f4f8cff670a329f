/*
 * Checks the root landing page feature, the language switch controls and the XSLT web parts
 * against a simulated farm. Farm() builds a root web with default.aspx as its welcome page plus
 * whatever bag properties, lists or files are passed in, then appends sub-webs made by Web(). The
 * landing page tests activate the feature and call Location(), which sends a GET to the root with
 * optional headers and returns the redirect target. Between requests, host.Change edits the farm
 * XML to reach each fallback step. The switch and XSLT tests write .aspx pages to disk and assert
 * on the rendered HTML.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Solutions.Tests
{
    // Part 012, second part: the root landing page, the language switches, the XSLT web parts.
    public class LanguageSwitchingTests
    {
        /// <summary>
        /// A LanguageSubWeb bag property set to True marks a language web. Webs without it, such as
        /// /fr and /archive below, stay plain sub-webs.
        /// </summary>
        static string Web(string url, int locale, bool languageWeb)
        {
            return "<Web Id='" + Guid.NewGuid() + "' Url='" + url + "' Locale='" + locale + "'>" + (languageWeb ? "<BagProperty Name='LanguageSubWeb' Value='True' />" : "") + "</Web>";
        }

        /// <summary>
        /// rootProperties is inserted verbatim inside the root Web element, so it can carry bag
        /// properties, lists and File elements alike.
        /// </summary>
        static HostRun Farm(string rootProperties, params string[] subWebs)
        {
            return new HostRun("<WebApplication Id='" + Guid.NewGuid() + "' Url='http://localhost/'><IisSettings Zone='Default' Path='web' /><Site Id='" + Guid.NewGuid() + "' Url='/'>"
                + "<Web Id='" + Guid.NewGuid() + "' Url='/' Locale='1033' WelcomePage='default.aspx'>" + rootProperties + "</Web>" + string.Concat(subWebs) + "</Site></WebApplication>");
        }

        /// <summary>
        /// Builds the argument array get, root URL, then each header in the order given. It fails
        /// the test unless the response starts with a 301 status, and returns the trimmed second
        /// line, which the asserts expect to be the Location header.
        /// </summary>
        static string Location(HostRun host, params string[] headers)
        {
            string[] args = new string[headers.Length + 2];
            args[0] = "get";
            args[1] = "http://localhost/";
            headers.CopyTo(args, 2);
            string response = host.Run(args);
            Assert.StartsWith("HTTP 301 Moved Permanently", response);
            return response.Split('\n')[1].Trim();
        }

        [Fact]
        public void LandingPageFeatureMakesAndTakesBackTheWelcomePage()
        {
            HostRun host = Farm("");
            // Activation must set the welcome page to RootLandingPage.aspx and add that file.
            // Deactivation must remove both, leaving no WelcomePage attribute at all rather than
            // restoring default.aspx.
            host.Run("stsadm", "-o", "activatefeature", "-name", "LanguageConfigurationRootLandingPage", "-url", "http://localhost/");
            Assert.Contains("WelcomePage=\"RootLandingPage.aspx\"", host.Farm);
            Assert.Contains("<File Url=\"RootLandingPage.aspx\"", host.Farm);
            host.Run("stsadm", "-o", "deactivatefeature", "-name", "LanguageConfigurationRootLandingPage", "-url", "http://localhost/");
            Assert.DoesNotContain("WelcomePage=", host.Farm);
            Assert.DoesNotContain("<File Url=\"RootLandingPage.aspx\"", host.Farm);
        }

        [Fact]
        public void LandingPageRedirectsToTheLanguageSubWeb()
        {
            // The configured default is fr, a web without the language flag; the asserts show it
            // is still used once nothing else matches.
            HostRun host = Farm("<BagProperty Name='LanguageConfigurationDefaultSubWeb' Value='fr' />",
                Web("/de", 1031, true), Web("/en", 1033, true), Web("/nederlands", 1043, true), Web("/fr", 1036, false));
            host.Run("stsadm", "-o", "activatefeature", "-name", "LanguageConfigurationRootLandingPage", "-url", "http://localhost/");
            // The cookie wins over Accept-Language: nl-NL alone would lead to /nederlands, but the
            // cookie names de.
            Assert.Equal("Location: /de", Location(host, "Accept-Language: nl-NL", "Cookie: DefaultLanguageSubWeb=de"));
            // Without a cookie, the first browser language nl-NL is matched by locale to the web
            // at /nederlands, so a web's name need not equal its language code.
            Assert.Equal("Location: /nederlands", Location(host, "Accept-Language: nl-NL,nl;q=0.8"));
            // sv matches no web, so the default sub-web property decides.
            Assert.Equal("Location: /fr", Location(host, "Accept-Language: sv"));
            // Removes the default property whatever the casing of its name. With no headers, the
            // root's locale then picks /en, the web with the same locale.
            host.Change(farm => farm.Descendants("BagProperty").Where(p => ((string)p.Attribute("Name")).ToLower() == "languageconfigurationdefaultsubweb").Remove());
            Assert.Equal("Location: /en", Location(host));
        }

        [Fact]
        public void LandingPageFallsBackToTheRootLocaleThenTheFirstSubWeb()
        {
            HostRun host = Farm("", Web("/de", 1031, true), Web("/en", 1033, true));
            host.Run("stsadm", "-o", "activatefeature", "-name", "LanguageConfigurationRootLandingPage", "-url", "http://localhost/");
            // No default and no headers: /en shares the root's locale and is chosen even though
            // /de is listed first.
            Assert.Equal("Location: /en", Location(host));
            host.Change(farm => farm.Descendants("Web").Where(web => (string)web.Attribute("Url") == "/en").Remove());
            // Once /en is gone, the first remaining language web /de is used.
            Assert.Equal("Location: /de", Location(host));
            host.Change(farm => farm.Descendants("Web").Where(web => (string)web.Attribute("Url") == "/de").Remove());
            // With no language web left, the page answers with a message instead of a redirect.
            Assert.Contains("No redirect for the language could take place", host.Run("get", "http://localhost/"));
        }

        [Fact]
        public void SwitchesListTheLanguageWebsAndJumpToOne()
        {
            HostRun host = Farm("", Web("/de", 1031, true), Web("/en", 1033, true), Web("/nederlands", 1043, true), Web("/archive", 1033, false));
            Directory.CreateDirectory(host.Web("en"));
            // Binding expression that casts the template container to LanguageSwitchContainer and
            // prints the name of the web it stands for; every template below uses it.
            const string container = "((LanguageConfigurationSolution.LanguageSwitch.LanguageSwitchContainer)Container).RootWeb.Name";
            // Three switches on the /en page. moss suppresses de by name and renders the current
            // web en in bold through CurrentTemplate. wss suppresses locale 1043, so nederlands is
            // missing while archive, which is no language web, still shows. hierarchy, with
            // CurrentHierarchy false, is expected to show only en.
            File.WriteAllText(host.Web("en/switch.aspx"), "<%@ Page Language=\"C#\" %><%@ Register Assembly=\"Weltevik.Solutions\" Namespace=\"LanguageConfigurationSolution.LanguageSwitch\" TagPrefix=\"ls\" %>"
                + "<html><body><form runat=\"server\"><ls:LanguageSwitch runat=\"server\" ID=\"moss\"><HeaderTemplate>[</HeaderTemplate>"
                + "<LanguageTemplate><asp:LinkButton runat=\"server\" CommandName=\"JumpLanguage\" Text='<%# " + container + " %>' /></LanguageTemplate>"
                + "<CurrentTemplate><b><%# " + container + " %></b></CurrentTemplate><SeperatorTemplate>|</SeperatorTemplate><FooterTemplate>]</FooterTemplate>"
                + "<Suppress><ls:SuppressWeb runat=\"server\" Name=\"de\" /></Suppress></ls:LanguageSwitch>"
                + "<ls:WSSLanguageSwitch runat=\"server\" ID=\"wss\"><LanguageTemplate>(<%# " + container + " %>)</LanguageTemplate>"
                + "<Suppress><ls:SuppressWeb runat=\"server\" LocaleId=\"1043\" /></Suppress></ls:WSSLanguageSwitch>"
                + "<ls:WSSLanguageSwitch runat=\"server\" ID=\"hierarchy\"><LanguageTemplate>(<%# " + container + " %>)</LanguageTemplate>"
                + "<Suppress><ls:SuppressWeb runat=\"server\" CurrentHierarchy=\"false\" /></Suppress></ls:WSSLanguageSwitch></form></body></html>");
            string page = host.Run("get", "http://localhost/en/switch.aspx");
            // Only the nederlands entry is a LinkButton, posting back as moss$ctl01$ctl00. The
            // separator appears only between entries, and the header and footer brackets wrap the
            // list.
            Assert.Contains("<span id=\"moss\">[<b>en</b>|<a href=\"javascript:__doPostBack(&#39;moss$ctl01$ctl00&#39;,&#39;&#39;)\">nederlands</a>]</span>", page);
            Assert.Contains("<span id=\"wss\">(de)(en)(archive)</span>", page);
            Assert.Contains("<span id=\"hierarchy\">(en)</span>", page);

            // Posting that event target fires the JumpLanguage command. The response must redirect
            // to /nederlands and set the DefaultLanguageSubWeb cookie that the landing page reads;
            // only the date part of its one-month expiry is compared.
            string jumped = host.Run("post", "http://localhost/en/switch.aspx", "__EVENTTARGET=moss$ctl01$ctl00");
            Assert.Contains("Location: /nederlands", jumped);
            Assert.Contains("Set-Cookie: DefaultLanguageSubWeb=nederlands; path=/; expires=" + DateTime.Now.AddMonths(1).ToString("ddd, dd MMM yyyy"), jumped);
        }

        [Fact]
        public void XsltWebPartsOfferTheTranslatedStrings()
        {
            // Stylesheet template with escaped markup, because it is placed inside an Xsl
            // attribute. {0} is a label and {1} the arguments of lc:Value, given either as a key
            // alone or as list and key.
            const string xsl = "&lt;xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform' xmlns:lc='urn:LanguageConfiguration'&gt;&lt;xsl:output method='html'/&gt;&lt;xsl:template match='/'&gt;{0} &lt;xsl:value-of select=&quot;lc:Value({1})&quot;/&gt;&lt;/xsl:template&gt;&lt;/xsl:stylesheet&gt;";
            // main.xsl imports item.xsl by a relative href, so the output proves the import was
            // resolved. It prints the Greeting translation and then one bracket per Row.
            XElement main = new XElement("File", new XAttribute("Url", "Style Library/main.xsl"), new XAttribute("Text", "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform' xmlns:lc='urn:LanguageConfiguration'>"
                + "<xsl:import href='item.xsl'/><xsl:output method='html'/><xsl:template match='/'>CQ <xsl:value-of select=\"lc:Value('Greeting')\"/>:<xsl:apply-templates select='//Row'/></xsl:template></xsl:stylesheet>"));
            XElement item = new XElement("File", new XAttribute("Url", "Style Library/item.xsl"), new XAttribute("Text", "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:template match='Row'>[<xsl:value-of select='@Title'/>]</xsl:template></xsl:stylesheet>"));
            // Translations sits on the root with en and nl columns. The test page lives in /nl, so
            // each lc:Value call is expected to give Hallo.
            HostRun host = Farm("<BagProperty Name='LanguageConfigurationList' Value='Lists/Translations' />"
                + "<List Id='" + Guid.NewGuid() + "' Title='Translations' Url='Lists/Translations'><Field Name='Title' /><Field Name='en' /><Field Name='nl' /><Item ID='1'><Value Name='Title'>Greeting</Value><Value Name='en'>Hello</Value><Value Name='nl'>Hallo</Value></Item></List>"
                + "<List Id='" + Guid.NewGuid() + "' Title='News' Url='Lists/News'><Field Name='Title' /><Item ID='1'><Value Name='Title'>First</Value></Item><Item ID='2'><Value Name='Title'>Second</Value></Item></List>"
                + main + item, Web("/nl", 1043, true));
            // Only the tag mappings feature is activated here; the expected output still has all
            // four web parts resolving lc:Value.
            host.Run("stsadm", "-o", "activatefeature", "-name", "LanguageConfigurationTagMappings", "-url", "http://localhost/");
            Directory.CreateDirectory(host.Web("nl"));
            File.WriteAllText(host.Web("nl/xslt.aspx"), "<%@ Page Language=\"C#\" %>"
                + "<%@ Register Assembly=\"Microsoft.SharePoint\" Namespace=\"Microsoft.SharePoint.Publishing.WebControls\" TagPrefix=\"pub\" %>"
                + "<%@ Register Assembly=\"Microsoft.SharePoint\" Namespace=\"Microsoft.SharePoint.WebPartPages\" TagPrefix=\"wpp\" %>"
                + "<%@ Register Assembly=\"Microsoft.SharePoint\" Namespace=\"Microsoft.Office.Server.Search.WebControls\" TagPrefix=\"search\" %>"
                + "<%@ Register Assembly=\"Weltevik.Solutions\" Namespace=\"LanguageConfigurationSolution\" TagPrefix=\"lc\" %><html><body><form runat=\"server\">"
                + "<pub:ContentByQueryWebPart runat=\"server\" ListName=\"News\" WebUrl=\"/\" MainXslLink=\"/Style Library/main.xsl\" />"
                + "<wpp:DataFormWebPart runat=\"server\" Xsl=\"" + string.Format(xsl, "DF", "'Translations','Greeting'") + "\" />"
                + "<search:CoreResultsWebPart runat=\"server\" Xsl=\"" + string.Format(xsl, "CR", "'Greeting'") + "\" />"
                + "<lc:EnhancedContentByQueryWebPart runat=\"server\" ListName=\"News\" WebUrl=\"/\" MainXslLink=\"/Style Library/main.xsl\" /></form></body></html>");
            // Carriage returns are stripped so the expected text can use just \n and \t around
            // each web part's div.
            string response = host.Run("get", "http://localhost/nl/xslt.aspx").Replace("\r", "");
            // The stock content query part and EnhancedContentByQueryWebPart must produce the same
            // CQ line, with the two News items in list order.
            Assert.Contains("<div>\n\tCQ Hallo:[First][Second]\n</div><div>\n\tDF Hallo\n</div><div>\n\tCR Hallo\n</div><div>\n\tCQ Hallo:[First][Second]\n</div>", response);
        }
    }
}
