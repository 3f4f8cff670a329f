/*
 * Tests the content query, table of contents, list item and lookup field controls by writing pages
 * into a host and comparing the markup they render. Site builds a farm that holds lists, webs and
 * XSLT files. Page writes a page with a registration line and a form, then returns its URL.
 * EditorZone returns C# source for a page script, so that editor parts can be driven without an
 * editor zone. Of the two XSLTs stored as files, Rows prints each row's title and item links, and
 * Item prints an item through a named template.
 */
using System;
using System.IO;
using System.Security;
using Xunit;

namespace Solutions.Tests
{
    // Parts 006, 036, 039, 042 and 043: content query and XSLT web parts and field controls on pages of the host.
    public class XsltWebPartTests
    {
        /// <summary>
        /// The view parameter and each row's Title, display URL and edit URL are printed in
        /// brackets, so missing values show up as empty slots.
        /// </summary>
        const string Rows = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:output method='html' /><xsl:param name='ListDefaultViewUrl' />"
            + "<xsl:template match='/'>[view:<xsl:value-of select='$ListDefaultViewUrl' />]<xsl:for-each select='//Row'>[<xsl:value-of select='@Title' />|<xsl:value-of select='@ListItemDisplayUrl' />|<xsl:value-of select='@ListItemEditUrl' />]</xsl:for-each></xsl:template></xsl:stylesheet>";
        /// <summary>
        /// RenderTemplateName picks the template: Control emits an asp:Label with runat server, and
        /// any other value uses Short, which prints the part title, the greeting parameter and
        /// every item title.
        /// </summary>
        const string Item = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:output method='html' /><xsl:param name='RenderTemplateName' /><xsl:param name='WebPartTitle' /><xsl:param name='greeting' />"
            + "<xsl:template match='/'><xsl:choose><xsl:when test=\"$RenderTemplateName='Control'\"><xsl:call-template name='Control' /></xsl:when><xsl:otherwise><xsl:call-template name='Short' /></xsl:otherwise></xsl:choose></xsl:template>"
            + "<xsl:template name='Short'>{<xsl:value-of select='$WebPartTitle' /><xsl:value-of select='$greeting' /><xsl:for-each select='//listitem'>[<xsl:value-of select='@Title' />]</xsl:for-each>}</xsl:template>"
            + "<xsl:template name='Control'><asp:Label runat=\"server\" Text=\"{//listitem/@Title}\" CssClass=\"parsed\" xmlns:asp=\"x\" /></xsl:template></xsl:stylesheet>";

        static HostRun Site()
        {
            // Docs has one file checked out and one not. Orders looks up Countries through a
            // single and a multi lookup. Variation Labels names en, as source, and nl, matching
            // the /en and /nl webs, which each have a News list. SecurityElement.Escape lets the
            // XSLT text sit inside an XML attribute.
            HostRun host = new HostRun("<WebApplication Id='" + Guid.NewGuid() + "' Url='http://localhost/'><IisSettings Zone='Default' Path='web' />"
                + "<Site Id='" + Guid.NewGuid() + "' Url='/'><Web Id='" + Guid.NewGuid() + "' Url='/'>"
                + "<List Id='" + Guid.NewGuid() + "' Title='Tasks' Url='Lists/Tasks'><Field Name='Title' /><Item ID='1'><Value Name='Title'>Call</Value></Item></List>"
                + "<List Id='" + Guid.NewGuid() + "' Title='Docs' Url='Docs' Template='DocumentLibrary'><Item ID='1' File='Docs/a.txt'><Value Name='Title'>A</Value></Item><Item ID='2' File='Docs/b.txt'><Value Name='Title'>B</Value></Item></List>"
                + "<List Id='" + Guid.NewGuid() + "' Title='Countries' Url='Lists/Countries'><Field Name='Title' /><Item ID='1'><Value Name='Title'>Netherlands</Value></Item><Item ID='2'><Value Name='Title'>Japan</Value></Item></List>"
                + "<List Id='" + Guid.NewGuid() + "' Title='Orders' Url='Lists/Orders'><Field Name='Title' /><Field Name='Country' Type='Lookup' List='Countries' /><Field Name='Visits' Type='LookupMulti' List='Countries' />"
                + "<Item ID='1'><Value Name='Title'>First</Value><Value Name='Country'>1;#Netherlands</Value><Value Name='Visits'>1;#Netherlands;#2;#Japan</Value></Item></List>"
                + "<List Id='" + Guid.NewGuid() + "' Title='Variation Labels' Url='Variation Labels'><Field Name='Title' /><Field Name='Label' /><Field Name='Is_x0020_Source' />"
                + "<Item ID='1'><Value Name='Title'>en</Value><Value Name='Label'>English</Value><Value Name='Is_x0020_Source'>True</Value></Item><Item ID='2'><Value Name='Title'>nl</Value><Value Name='Label'>Nederlands</Value></Item></List>"
                + "<File Url='Docs/a.txt' Text='a' CheckedOutBy='alice' /><File Url='Docs/b.txt' Text='b' />"
                + "<File Url='Style Library/rows.xsl' Text=\"" + SecurityElement.Escape(Rows) + "\" /><File Url='Style Library/item.xsl' Text=\"" + SecurityElement.Escape(Item) + "\" /></Web>"
                + "<Web Id='" + Guid.NewGuid() + "' Url='/en' Title='English' /><Web Id='" + Guid.NewGuid() + "' Url='/en/news' Title='News'><List Id='" + Guid.NewGuid() + "' Title='News' Url='Lists/News'><Field Name='Title' /><Item ID='1'><Value Name='Title'>Hello</Value></Item></List></Web>"
                + "<Web Id='" + Guid.NewGuid() + "' Url='/nl' Title='Nederlands'><Property Name='__PublishingFeatureActivated' Value='True' /></Web>"
                + "<Web Id='" + Guid.NewGuid() + "' Url='/nl/news' Title='Nieuws'><List Id='" + Guid.NewGuid() + "' Title='News' Url='Lists/News'><Field Name='Title' /><Item ID='1'><Value Name='Title'>Hallo</Value></Item></List></Web>"
                + "</Site></WebApplication>");
            return host;
        }

        static string Page(HostRun host, string path, string register, string body)
        {
            // Creates the folder first, so pages can be written into sub folders.
            Directory.CreateDirectory(Path.GetDirectoryName(host.Web(path)));
            File.WriteAllText(host.Web(path), "<%@ Page Language=\"C#\" %>" + register + "<html><body><form runat=\"server\">" + body + "</form></body></html>");
            return "http://localhost/" + path;
        }

        // An editor zone hands each editor part its zone and its web part; Mono's System.Web has no EditorZone, so the page sets what it sets.
        internal static string EditorZone(string part)
        {
            // The generated Zone method adds the editor to the form and sets its private web part
            // and zone fields by reflection; pages call it before SyncChanges or ApplyChanges.
            return "void Zone(EditorPart editor) { Form.Controls.Add(editor);"
                + " typeof(EditorPart).GetField(\"webPartToEdit\", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(editor, " + part + ");"
                + " typeof(EditorPart).GetField(\"zone\", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(editor, Form); }";
        }

        [Fact]
        public void ContentQueryRowsGetEditAndDisplayLinks()
        {
            HostRun host = Site();
            string page = Page(host, "cq.aspx", "<%@ Register TagPrefix=\"cq\" Namespace=\"CQWPWtihEditLinks\" Assembly=\"Weltevik.Solutions\" %>",
                "<cq:CQWPWithEditLinks runat=\"server\" ID=\"tasks\" ListName=\"Tasks\" WebUrl=\"/\" MainXslLink=\"/Style Library/rows.xsl\" />"
                + "<cq:CQWPWithEditLinks runat=\"server\" ID=\"docs\" ListName=\"Docs\" WebUrl=\"/\" MainXslLink=\"/Style Library/rows.xsl\" />");
            // Links depend on the requesting user. List items get the display form for both links,
            // and a document gets the edit form only when this user has it checked out; another
            // user gets the display form. The Source argument carries the encoded page path.
            string alice = host.Run("get", page, "LOGON_USER: alice");
            Assert.Contains("[view:/Lists/Tasks/AllItems.aspx][Call|/Lists/Tasks/DispForm.aspx?ID=1&amp;Source=%2fcq.aspx|/Lists/Tasks/DispForm.aspx?ID=1&amp;Source=%2fcq.aspx]", alice);
            Assert.Contains("[view:/Docs/Forms/AllItems.aspx][A|/Docs/Forms/DispForm.aspx?ID=1&amp;Source=%2fcq.aspx|/Docs/Forms/EditForm.aspx?ID=1&amp;Source=%2fcq.aspx]"
                + "[B|/Docs/Forms/DispForm.aspx?ID=2&amp;Source=%2fcq.aspx|/Docs/Forms/DispForm.aspx?ID=2&amp;Source=%2fcq.aspx]", alice);
            Assert.Contains("[A|/Docs/Forms/DispForm.aspx?ID=1&amp;Source=%2fcq.aspx|/Docs/Forms/DispForm.aspx?ID=1&amp;Source=%2fcq.aspx]", host.Run("get", page, "LOGON_USER: bob"));
            // An anonymous request yields no view URL and no item links, only titles.
            Assert.Contains("[view:][Call||]", host.Run("get", page));
        }

        [Fact]
        public void LimitedManagerPartsTakeXslLinksWithoutContextAndRenderAsTheBaseParts()
        {
            // The compatible parts accept XSL links set outside an HTTP context, where the
            // publishing part throws.
            SPLimitedWPMCompatibleWebParts.WebPartCode.ContentByQueryWebPart query = new SPLimitedWPMCompatibleWebParts.WebPartCode.ContentByQueryWebPart();
            query.MainXslLink = "/Style Library/rows.xsl";
            new SPLimitedWPMCompatibleWebParts.WebPartCode.TableOfContentsWebPart().HeaderXslLink = "/Style Library/rows.xsl";
            Assert.Throws<InvalidOperationException>(() => new Microsoft.SharePoint.Publishing.WebControls.ContentByQueryWebPart().MainXslLink = "/Style Library/rows.xsl");

            HostRun host = Site();
            string parts = "<{0}:ContentByQueryWebPart runat=\"server\" ID=\"q{0}\" ListName=\"Tasks\" MainXslLink=\"/Style Library/rows.xsl\" />"
                + "<{0}:TableOfContentsWebPart runat=\"server\" ID=\"t{0}\" MainXslLink=\"/Style Library/rows.xsl\" />";
            string page = Page(host, "limited.aspx", "<%@ Register TagPrefix=\"w\" Namespace=\"SPLimitedWPMCompatibleWebParts.WebPartCode\" Assembly=\"Weltevik.Solutions\" %>"
                + "<%@ Register TagPrefix=\"p\" Namespace=\"Microsoft.SharePoint.Publishing.WebControls\" Assembly=\"Microsoft.SharePoint\" %>",
                "#" + string.Format(parts, "w") + "#" + string.Format(parts, "p") + "#");
            // Splitting on # puts the compatible parts in element 1 and the publishing parts in
            // element 2, and apart from their IDs the two must render alike. The table of contents
            // lists the titles of the root's sub webs.
            string[] shown = host.Run("get", page).Split('#');
            Assert.Contains("[view:][Call||]", shown[1]);
            Assert.Contains("[view:][English||][Nederlands||]", shown[1]);
            Assert.Equal(shown[2], shown[1].Replace("\"qw\"", "\"qp\"").Replace("\"tw\"", "\"tp\""));
        }

        [Fact]
        public void VariationsRetargetTheQueryToTheCurrentLabel()
        {
            HostRun host = Site();
            const string register = "<%@ Register TagPrefix=\"v\" Namespace=\"VariationsEnabledContentByQueryWebPart.WebPartCode\" Assembly=\"Weltevik.Solutions\" %>";
            string part = "<v:VariationsEnabledContentByQueryWebPart runat=\"server\" ID=\"news\" WebUrl=\"/en/news\" ListName=\"News\" MainXslLink=\"/Style Library/rows.xsl\" VariationsEnabled=\"{0}\" />";
            // With variations on, a page under /nl reads the News list of /nl/news instead of
            // /en/news; with them off, the configured web is used.
            Assert.Contains("[Hallo||]", host.Run("get", Page(host, "nl/page.aspx", register, string.Format(part, "true"))));
            Assert.Contains("[Hello||]", host.Run("get", Page(host, "nl/off.aspx", register, string.Format(part, "false"))));

            // The editor part, as an editor zone drives it.
            string editor = host.Run("get", Page(host, "nl/edit.aspx", register + "<%@ Import Namespace=\"System.Web.UI.WebControls.WebParts\" %>",
                string.Format(part, "true") + "<script runat=\"server\">protected override void OnLoad(EventArgs e) { base.OnLoad(e); "
                + "EditorPart editor = news.CreateEditorParts()[0]; Zone(editor); editor.SyncChanges(); }" + EditorZone("news") + "</script>"));
            // The editor shows the setting, plus a row for each label with the web the query would
            // target.
            Assert.Contains("checked=\"checked\" /><label for=\"becbqep_ctl00\">Variations enabled</label>", editor);
            Assert.Contains("<td>English</td><td>/en/news</td>", editor);
            Assert.Contains("<td>Nederlands</td><td>/nl/news</td>", editor);
        }

        [Fact]
        public void ListItemPartRendersTheItemThroughItsXslt()
        {
            HostRun host = Site();
            const string register = "<%@ Register TagPrefix=\"x\" Namespace=\"XSLTListitemWebPart\" Assembly=\"Weltevik.Solutions\" %>";
            // ListItemUrl names the item directly, and Title reaches the XSLT as WebPartTitle.
            Assert.Contains("{Shown[Call]}", host.Run("get", Page(host, "item.aspx", register,
                "<x:XSLTListitemWebPartFeature runat=\"server\" ID=\"item\" Title=\"Shown\" ListItemUrl=\"/Lists/Tasks/1_.000\" XSLTLink=\"/Style Library/item.xsl\" />")));
            // Without ListItemUrl, the current item. (Output with runat="server" goes through Page.ParseControl, which Mono cannot compile: CS1576.)
            Assert.Contains("{[Call]}", host.Run("get", Page(host, "Lists/Tasks/show.aspx", register,
                "<x:XSLTListitemWebPartFeature runat=\"server\" ID=\"item\" XSLTLink=\"/Style Library/item.xsl\" RenderTemplateName=\"Short\" />") + "?ID=1"));
        }

        [Fact]
        public void ListItemPartEditorsPickTheItemAndTheTemplate()
        {
            HostRun host = Site();
            string page = Page(host, "edit.aspx", "<%@ Register TagPrefix=\"x\" Namespace=\"XSLTListitemWebPart\" Assembly=\"Weltevik.Solutions\" %><%@ Import Namespace=\"System.Web.UI.WebControls.WebParts\" %>",
                "<x:XSLTListitemWebPartFeature runat=\"server\" ID=\"item\" XSLTLink=\"/Style Library/item.xsl\" />"
                + "<script runat=\"server\">protected override void OnInit(EventArgs e) { base.OnInit(e); "
                + "foreach (EditorPart editor in item.CreateEditorParts()) Zone(editor); }" + EditorZone("item")
                + "protected override void OnPreRender(EventArgs e) { base.OnPreRender(e); Response.Write(\"[\" + item.ListItemUrl + \"]\"); }</script>");
            string shown = host.Run("get", page);
            Assert.Contains("<option value=\"Short\">Short</option>", shown);
            Assert.Contains("<option value=\"Control\">Control</option>", shown);
            // The template list holds the XSLT's named templates. A display form URL posted
            // through the item picker is stored in the item URL form, which OnPreRender prints.
            Assert.Contains("[/Lists/Tasks/1_.000]", host.Run("post", page, "item_ListItemUrl$ausepc$Selector=/Lists/Tasks/DispForm.aspx?ID=1&Source=/edit.aspx"));
        }

        [Fact]
        public void LookupFieldsRenderTheirItemsThroughXslt()
        {
            HostRun host = Site();
            // Adds the Item XSLT to the root web as country.xsl, so the lookup controls can link
            // to it by a relative path.
            host.Change(farm => farm.Element("WebApplication").Element("Site").Element("Web").Add(new System.Xml.Linq.XElement("File", new System.Xml.Linq.XAttribute("Url", "country.xsl"), new System.Xml.Linq.XAttribute("Text", Item))));
            string page = Page(host, "Lists/Orders/show.aspx", "<%@ Register TagPrefix=\"l\" Namespace=\"XSLTLookupField\" Assembly=\"Weltevik.Solutions\" %>",
                "<l:XSLTLookupField runat=\"server\" FieldName=\"Country\" ControlMode=\"Display\" XSLTLink=\"country.xsl\"><Parameters><asp:QueryStringParameter Name=\"greeting\" QueryStringField=\"g\" /></Parameters></l:XSLTLookupField>"
                + "|<l:XSLTMultiLookupField runat=\"server\" FieldName=\"Visits\" ControlMode=\"Display\" XSLTLink=\"country.xsl\" />"
                + "|<l:XSLTLookupFieldRenderingControl runat=\"server\" FieldName=\"Visits\" XSLTLink=\"country.xsl\" />"
                + "|<l:XSLTLookupField runat=\"server\" FieldName=\"Country\" ControlMode=\"Display\" />|<l:XSLTLookupFieldRenderingControl runat=\"server\" FieldName=\"Visits\" />|");
            string shown = host.Run("get", page + "?ID=1&g=Hi");
            // With an XSLT, the single lookup passes the query string value g as greeting, and
            // both multi lookup controls list every looked-up item. Without one, the field renders
            // a span and the rendering control a semicolon-separated list.
            Assert.Contains("{Hi[Netherlands]}|{[Netherlands][Japan]}|{[Netherlands][Japan]}|<span>Netherlands</span>|Netherlands; Japan|", shown);
        }
    }
}
