/*
 * Runs the resource list feature and the field content panels in a host built from farm XML, then
 * checks what its pages render. Each test builds its own farm and writes an .aspx into the web
 * folder. It then drives the host with stsadm and get calls and asserts on the output, on
 * web.config or on the farm text. The resource list tests share Farm, which puts three one-item
 * lists on a 1033 root web and a page on a 1043 sub web. The panel test builds its own list, with
 * one filled item and one whose values carry no content.
 */
using System;
using System.IO;
using Xunit;

namespace Solutions.Tests
{
    // Part 025: the resource list expression builder and its logging service; parts 028 and 015: field content panels.
    public class ResourceListTests
    {
        static string Table(string title, string en, string nl)
        {
            // Each list has the columns Title, en and nl, and one item whose Title is the key
            // Greeting, so looking up Greeting returns the en or nl value of whichever list is
            // read.
            return "<List Id='" + Guid.NewGuid() + "' Title='" + title + "' Url='Lists/" + title + "'><Field Name='Title' /><Field Name='en' /><Field Name='nl' />"
                + "<Item ID='1'><Value Name='Title'>Greeting</Value><Value Name='en'>" + en + "</Value><Value Name='nl'>" + nl + "</Value></Item></List>";
        }

        static HostRun Farm(string rootProperties)
        {
            // rootProperties is placed inside the root web ahead of the lists, so a test can add a
            // bag property there; the three lists differ only in name and texts, so the output
            // shows which list answered.
            HostRun host = new HostRun("<WebApplication Id='" + Guid.NewGuid() + "' Url='http://localhost/'><IisSettings Zone='Default' Path='web' /><Site Id='" + Guid.NewGuid() + "' Url='/'>"
                + "<Web Id='" + Guid.NewGuid() + "' Url='/' Locale='1033'>" + rootProperties + Table("ResourceList", "Hello", "Hallo") + Table("Other", "Hi", "Hoi") + Table("Texts", "Good day", "Goedendag") + "</Web>"
                + "<Web Id='" + Guid.NewGuid() + "' Url='/nl' Locale='1043' /></Site></WebApplication>");
            Directory.CreateDirectory(host.Web("nl"));
            // The literals ask for Greeting from the default list, Greeting from the list named
            // Other, and a key no list has; the brackets keep an empty result visible as [].
            File.WriteAllText(host.Web("nl/r.aspx"), "<%@ Page Language=\"C#\" %>[<asp:Literal runat=\"server\" Text=\"<%$ ResourceList:Greeting %>\" />]"
                + "[<asp:Literal runat=\"server\" Text=\"<%$ ResourceList:Other,Greeting %>\" />][<asp:Literal runat=\"server\" Text=\"<%$ ResourceList:Missing %>\" />]");
            return host;
        }

        [Fact]
        public void FeatureRegistersTheBuilderAndItsLoggingService()
        {
            HostRun host = Farm("");
            host.Run("stsadm", "-o", "activatefeature", "-name", "ResourceListExpressionBuilder", "-url", "http://localhost/");
            Assert.Contains("<add expressionPrefix=\"ResourceList\" type=\"Weltevik.Spf2010.ResourceListSolution.ResourceListExpressionBuilder, Weltevik.Solutions", File.ReadAllText(host.Web("web.config")));
            Assert.Contains("<Service Type=\"Weltevik.Spf2010.ResourceListSolution.LoggingService, Weltevik.Solutions", host.Farm);

            // The page sits in the 1043 web and gets the nl column of each list. The missing key
            // renders as nothing and is logged as a warning with an empty list name and column
            // name.
            Assert.Contains("[Hallo][Hoi][]", host.Run("get", "http://localhost/nl/r.aspx"));
            Assert.Contains("ResourceListReader\tEvent\tWarning\tGetValue: No value for Key \"Missing\", List \"\", ColName \"\"", File.ReadAllText(Path.Combine(host.Folder, "LOGS/uls.log")));

            host.Run("stsadm", "-o", "deactivatefeature", "-name", "ResourceListExpressionBuilder", "-url", "http://localhost/");
            Assert.DoesNotContain("ResourceListExpressionBuilder", File.ReadAllText(host.Web("web.config")));
            Assert.DoesNotContain("<Service ", host.Farm);
        }

        [Fact]
        public void RootWebPropertyNamesTheDefaultList()
        {
            // With the bag property set, Lists/Texts becomes the list read when no list is named,
            // while the explicitly named Other list still answers.
            HostRun host = Farm("<BagProperty Name='ResourceList' Value='Lists/Texts' />");
            host.Run("stsadm", "-o", "activatefeature", "-name", "ResourceListExpressionBuilder", "-url", "http://localhost/");
            Assert.Contains("[Goedendag][Hoi][]", host.Run("get", "http://localhost/nl/r.aspx"));
        }
    }

    public class FieldContentPanelTests
    {
        [Fact]
        public void PanelsHideEmptyFieldsInDisplayMode()
        {
            // Item 1 has real values. Item 2's values carry no content: a link with an empty
            // address and text, a choice string with no choices, an image tag without src, and a
            // note of spaces.
            HostRun host = new HostRun("<WebApplication Id='" + Guid.NewGuid() + "' Url='http://localhost/'><IisSettings Zone='Default' Path='web' /><Site Id='" + Guid.NewGuid() + "' Url='/'>"
                + "<Web Id='" + Guid.NewGuid() + "' Url='/'><List Id='" + Guid.NewGuid() + "' Title='Things' Url='Lists/Things'><Field Name='Title' /><Field Name='Link' Type='URL' />"
                + "<Field Name='Tags' Type='MultiChoice' /><Field Name='Picture' Type='Image' /><Field Name='Notes' Type='Note' />"
                + "<Item ID='1'><Value Name='Link'>http://x.example/, X</Value><Value Name='Tags'>;#a;#b;#</Value><Value Name='Picture'>&lt;img src=\"/i.png\" /&gt;</Value><Value Name='Notes'>text</Value></Item>"
                + "<Item ID='2'><Value Name='Link'>, </Value><Value Name='Tags'>;#</Value><Value Name='Picture'>&lt;img alt=\"\" /&gt;</Value><Value Name='Notes'>   </Value></Item></List></Web></Site></WebApplication>");
            Directory.CreateDirectory(host.Web("Lists/Things"));
            File.WriteAllText(host.Web("Lists/Things/DispForm.aspx"), "<%@ Page Language=\"C#\" %>"
                + "<%@ Register Assembly=\"Weltevik.Solutions\" Namespace=\"Weltevik.Wss3.FieldContentPanelSolution\" TagPrefix=\"w\" %>"
                + "<%@ Register Assembly=\"Weltevik.Solutions\" Namespace=\"Weltevik.Moss2007.FieldContentPanelSolution\" TagPrefix=\"m\" %>"
                + "[<w:FieldContentPanel runat=\"server\" FieldName=\"Link\">link</w:FieldContentPanel>][<w:FieldContentPlaceholder runat=\"server\" FieldName=\"Tags\">tags</w:FieldContentPlaceholder>]"
                + "[<w:FieldContentPlaceholder runat=\"server\" FieldName=\"Notes\">notes</w:FieldContentPlaceholder>][<w:FieldContentPlaceholder runat=\"server\" FieldName=\"Picture\">wss</w:FieldContentPlaceholder>]"
                + "[<m:FieldContentPlaceholder runat=\"server\" FieldName=\"Picture\">picture</m:FieldContentPlaceholder>][<m:FieldContentPanel runat=\"server\" FieldName=\"Notes\" AlwaysShowInEditMode=\"false\">strict</m:FieldContentPanel>]"
                + "[<w:FieldContentPanel runat=\"server\" FieldName=\"Gone\">gone</w:FieldContentPanel>][<w:FieldContentPlaceholder runat=\"server\" FieldName=\"Gone\">gone</w:FieldContentPlaceholder>]");
            string url = "http://localhost/Lists/Things/DispForm.aspx?ID=";
            // Replace drops carriage returns so the asserted newlines match; in display mode a
            // panel wraps its content in a div and a placeholder renders it plainly.
            Assert.Contains("[<div>\n\tlink\n</div>][tags][notes][wss][picture][<div>\n\tstrict\n</div>]", host.Run("get", url + "1").Replace("\r", ""));
            // For the empty item, panels keep an empty div and placeholders render nothing, except
            // the Wss3 placeholder on the image field, which still shows its content; for a field
            // the list lacks, both controls show their content.
            Assert.Contains("[<div>\n\n</div>][][][wss][][<div>\n\n</div>][<div>\n\tgone\n</div>][gone]", host.Run("get", url + "2").Replace("\r", ""));
            // In edit mode every control shows its content for the empty item, except the Moss2007
            // panel with AlwaysShowInEditMode false, which stays empty.
            Assert.Contains("[<div>\n\tlink\n</div>][tags][notes][wss][picture][<div>\n\n</div>]", host.Run("get", url + "2&ControlMode=Edit").Replace("\r", ""));
        }
    }
}
