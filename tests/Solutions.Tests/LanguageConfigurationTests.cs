/*
 * Drives a simulated SharePoint farm through HostRun to check the language configuration kit. It
 * covers feature activation that writes and removes web.config entries, $-expressions and custom
 * controls that resolve translation strings by the web's language, and the admin page that stores
 * its choices in property bags. Every test starts from a fresh Farm(). That farm has a root web
 * pointing at a Translations list, a second list named Other, a Dutch /nl web with a Products item
 * whose Label lookup refers to the Greeting key, and an English /en web. Tests then run stsadm,
 * get or post commands and assert on the returned text or on the farm XML.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Xunit;

namespace Solutions.Tests
{
    // Part 012, first part: web.config features, the string table through the expression builder and controls, the admin page.
    public class LanguageConfigurationTests
    {
        /// <summary>
        /// Id of the /nl web, kept fixed so the manage-page test can find the checkbox that carries
        /// it and post it back.
        /// </summary>
        const string NlWeb = "7d5a3b1e-6f0a-4c1e-9a57-0b1f4e2c7a10";

        /// <summary>
        /// Builds a translation list: Title holds the key and each language column (en, nl) holds
        /// that key's string, with only the key Greeting filled in. A fresh Guid per call lets two
        /// tables sit in one web.
        /// </summary>
        static string Table(string title, string url, string en, string nl)
        {
            return "<List Id='" + Guid.NewGuid() + "' Title='" + title + "' Url='" + url + "'><Field Name='Title' /><Field Name='en' /><Field Name='nl' />"
                + "<Item ID='1'><Value Name='Title'>Greeting</Value><Value Name='en'>" + en + "</Value><Value Name='nl'>" + nl + "</Value></Item></List>";
        }

        /// <summary>
        /// The root web's bag property names Lists/Translations as the default table, so a lookup
        /// without a list name goes there. The Other list is only reached when its title is given,
        /// as in LC:Other,Greeting.
        /// </summary>
        public static HostRun Farm()
        {
            HostRun host = new HostRun("<WebApplication Id='" + Guid.NewGuid() + "' Url='http://localhost/'><IisSettings Zone='Default' Path='web' /><Site Id='" + Guid.NewGuid() + "' Url='/'>"
                + "<Web Id='" + Guid.NewGuid() + "' Url='/' Locale='1033'><BagProperty Name='LanguageConfigurationList' Value='Lists/Translations' />"
                + Table("Translations", "Lists/Translations", "Hello", "Hallo") + Table("Other", "Lists/Other", "Hi there", "Hoi") + "</Web>"
                + "<Web Id='" + NlWeb + "' Url='/nl' Locale='1043'><List Id='" + Guid.NewGuid() + "' Title='Products' Url='Lists/Products'><Field Name='Title' /><Field Name='Label' Type='Lookup' />"
                + "<Item ID='1'><Value Name='Title'>Bike</Value><Value Name='Label'>1;#Greeting</Value></Item></List></Web>"
                + "<Web Id='" + Guid.NewGuid() + "' Url='/en' Locale='1033' /></Site></WebApplication>");
            // Creates the /nl/Lists/Products folder on disk so the controls test can write
            // DispForm.aspx under it.
            Directory.CreateDirectory(host.Web("nl/Lists/Products"));
            return host;
        }

        static string Feature(HostRun host, string operation, string name)
        {
            // Activates or deactivates a feature at the root URL; callers ignore the stsadm
            // output.
            return host.Run("stsadm", "-o", operation, "-name", name, "-url", "http://localhost/");
        }

        [Fact]
        public void FeaturesRegisterTheKitInWebConfigAndTakeItOut()
        {
            HostRun host = Farm();
            // All four features are activated before any assert and deactivated together
            // afterwards. The checks expect two control registrations, one LC expression builder,
            // three tag mappings and a PageParserPath that allows server script in the master page
            // gallery.
            string[] features = { "LanguageConfigurationEnableXSLT", "LanguageConfigurationExpressionBuilder", "LanguageConfigurationTagMappings", "AllowPageLayoutInlineCode" };
            foreach (string feature in features)
                Feature(host, "activatefeature", feature);
            XElement config = XElement.Load(host.Web("web.config"));
            Assert.Equal(2, config.XPathSelectElements("system.web/pages/controls/add[@namespace='LanguageConfigurationSolution']").Count());
            Assert.NotNull(config.XPathSelectElement("system.web/compilation/expressionBuilders/add[@expressionPrefix='LC' and starts-with(@type, 'LanguageConfigurationSolution.LanguageExpressionBuilder')]"));
            Assert.Equal(3, config.XPathSelectElements("system.web/pages/tagMapping/add[starts-with(@mappedTagType, 'LanguageConfigurationSolution.')]").Count());
            Assert.NotNull(config.XPathSelectElement("SharePoint/SafeMode/PageParserPaths/PageParserPath[@VirtualPath='/_catalogs/masterpage/*' and @AllowServerSideScript='true']"));
            foreach (string feature in features)
                Feature(host, "deactivatefeature", feature);
            // After deactivation neither the namespace nor any PageParserPath may be left in
            // web.config, so everything added on activation must come out again.
            Assert.DoesNotContain("LanguageConfigurationSolution", File.ReadAllText(host.Web("web.config")));
            Assert.DoesNotContain("<PageParserPath ", File.ReadAllText(host.Web("web.config")));
        }

        [Fact]
        public void ExpressionsShowTheStringOfTheWebsLanguage()
        {
            HostRun host = Farm();
            Feature(host, "activatefeature", "LanguageConfigurationExpressionBuilder");
            // Four literals: the long prefix with the default table, the short LC prefix with a
            // table name before the comma, an unknown key and an empty key. On /nl the expected
            // output is [Hallo][Hoi][][nl], so an unknown key renders nothing and an empty key
            // renders the web's language.
            File.WriteAllText(host.Web("nl/page.aspx"), "<%@ Page Language=\"C#\" %>[<asp:Literal runat=\"server\" Text=\"<%$ LanguageConfiguration:Greeting %>\" />]"
                + "[<asp:Literal runat=\"server\" Text=\"<%$ LC:Other,Greeting %>\" />][<asp:Literal runat=\"server\" Text=\"<%$ LC:Missing %>\" />][<asp:Literal runat=\"server\" Text=\"<%$ LC: %>\" />]");
            Assert.Contains("[Hallo][Hoi][][nl]", host.Run("get", "http://localhost/nl/page.aspx"));
            // The same page copied to the root, whose locale is English, must read the en column;
            // only the first three brackets are checked there.
            File.Copy(host.Web("nl/page.aspx"), host.Web("en.aspx"));
            Assert.Contains("[Hello][Hi there][]", host.Run("get", "http://localhost/en.aspx"));
        }

        [Fact]
        public void ControlsShowTheStringsOfTheWebsLanguage()
        {
            HostRun host = Farm();
            Feature(host, "activatefeature", "LanguageConfigurationEnableXSLT");
            // Requested as DispForm for item 1, so LookupLanguageFieldDisplay can read the current
            // item's Label lookup (1;#Greeting). The ObjectDataSource calls Regex.Split on the
            // LanguageParameter value with a comma pattern, and the repeater prints one bracket
            // per part.
            File.WriteAllText(host.Web("nl/Lists/Products/DispForm.aspx"), "<%@ Page Language=\"C#\" %><html><body><form runat=\"server\">"
                + "[<LC:LanguageEncodedLiteral runat=\"server\" Key=\"Greeting\" />][<LC:LanguageLiteral runat=\"server\" Key=\"Greeting\" />][<LC:LanguageLabel runat=\"server\" Key=\"Greeting\" ConfigurationlistName=\"Other\" />]"
                + "[<LC:ConfigurationHyperlink runat=\"server\" TextKey=\"Greeting\" UrlKey=\"Greeting\" TargetKey=\"Greeting\" />][<LC:LanguageCulture runat=\"server\" />][<LC:LookupLanguageFieldDisplay runat=\"server\" FieldName=\"Label\" />]"
                + "<LC:LanguageValue runat=\"server\" ID=\"v\" Key=\"Greeting\" />[<%= v.Value %>]"
                + "<asp:ObjectDataSource runat=\"server\" ID=\"ds\" TypeName=\"System.Text.RegularExpressions.Regex\" SelectMethod=\"Split\"><SelectParameters>"
                + "<LC:LanguageParameter Name=\"input\" Key=\"Greeting\" ConfigurationlistName=\"Other\" /><asp:Parameter Name=\"pattern\" DefaultValue=\",\" /></SelectParameters></asp:ObjectDataSource>"
                + "<asp:Repeater runat=\"server\" DataSourceID=\"ds\"><ItemTemplate>[<%# Container.DataItem %>]</ItemTemplate></asp:Repeater></form></body></html>");
            string response = host.Run("get", "http://localhost/nl/Lists/Products/DispForm.aspx?ID=1");
            // Expected order: encoded literal, literal, label from Other wrapped in a span, and a
            // hyperlink whose text, href and target all come from Greeting. Then come the culture
            // nl-NL, the lookup display, v.Value, and a single repeater item Hoi, since Hoi has no
            // comma.
            Assert.Contains("[Hallo][Hallo][<span>Hoi</span>][<a href=\"Hallo\" target=\"Hallo\">Hallo</a>][nl-NL][Hallo][Hallo][Hoi]", response);
        }

        [Fact]
        public void ManagePageSavesTheListTheDefaultAndTheLanguageWebs()
        {
            HostRun host = Farm();
            const string page = "http://localhost/_layouts/LanguageConfiguration/ManageLanguageConfiguration.aspx";
            // Before saving, the page shows the current list with a leading slash, offers nl as a
            // default choice and lists nl as a checkbox whose value is the web id.
            string shown = host.Run("get", page);
            Assert.Contains("name=\"LCListSelector1$AssetUrlSelector1\" value=\"/Lists/Translations\"", shown);
            Assert.Contains("<option value=\"nl\">nl</option>", shown);
            Assert.Contains("value=\"" + NlWeb + "\" /><label for=\"cblRootWebSubWebs_0\">nl</label>", shown);

            // Chooses the Other list, nl as the default sub-web and ticks the first sub-web
            // checkbox.
            string saved = host.Run("post", page, "LCListSelector1$AssetUrlSelector1=/Lists/Other", "DdlDefaultSubWeb=nl", "cblRootWebSubWebs$0=" + NlWeb, "btnSave=Save");
            Assert.Contains("<span id=\"lblStatus\">Saved...</span>", saved);
            // The saved bag property names are lowercase and the list URL has lost its leading
            // slash.
            Assert.Contains("<BagProperty Name=\"languageconfigurationlist\" Value=\"Lists/Other\" />", host.Farm);
            Assert.Contains("<BagProperty Name=\"languageconfigurationdefaultsubweb\" Value=\"nl\" />", host.Farm);
            Assert.Contains("<BagProperty Name=\"languagesubweb\" Value=\"True\" />", host.Farm);
            Assert.Contains("checked=\"checked\" value=\"" + NlWeb + "\"", host.Run("get", page));

            // A save with no checkbox ticked must take the languagesubweb property out of the farm
            // again.
            host.Run("post", page, "btnSave=Save");
            Assert.DoesNotContain("languagesubweb", host.Farm);
        }
    }
}
