/*
 * Tests the web part that loads a user control and sets its properties from stored XML, and the
 * editor part that edits those values. Site writes a user control with a string, a bool and an
 * enum property. Part is a format string whose placeholder names the control file; each test fills
 * it into a page and fetches that page.
 */
using System.IO;
using Xunit;

namespace Solutions.Tests
{
    // Part 038: the web part that hosts a user control with stored property values, and its editor part.
    public class UserControlHostingTests
    {
        const string Register = "<%@ Page Language=\"C#\" %><%@ Register TagPrefix=\"u\" Namespace=\"UserControlHostingWebPartSolution\" Assembly=\"Weltevik.Solutions\" %><%@ Import Namespace=\"System.Web.UI.WebControls.WebParts\" %>";
        /// <summary>
        /// The stored values are text, so the bool and the enum must be converted to the control's
        /// property types; the entities let the XML sit inside an attribute.
        /// </summary>
        const string Part = "<u:UserControlHostingWebPart runat=\"server\" ID=\"hosting\" UserControlUrl=\"~/UserControls/{0}.ascx\""
            + " PropertyValues=\"&lt;Properties&gt;&lt;Property Name='Name'&gt;Ada&lt;/Property&gt;&lt;Property Name='Loud'&gt;True&lt;/Property&gt;&lt;Property Name='Day'&gt;Friday&lt;/Property&gt;&lt;/Properties&gt;\" />";

        static HostRun Site()
        {
            HostRun host = new HostRun();
            Directory.CreateDirectory(host.Web("UserControls"));
            File.WriteAllText(host.Web("UserControls/Greeting.ascx"), "<%@ Control Language=\"C#\" %><script runat=\"server\">public string Name { get; set; } public bool Loud { get; set; } public DayOfWeek Day { get; set; }</script>"
                + "[<%= Loud ? Name.ToUpper() : Name %> on <%= Day %>]");
            return host;
        }

        [Fact]
        public void PartShowsTheControlWithItsStoredValues()
        {
            HostRun host = Site();
            File.WriteAllText(host.Web("hosted.aspx"), Register + "<html><body><form runat=\"server\">" + string.Format(Part, "Greeting") + "</form></body></html>");
            // Upper case shows that Loud was read as true, and the day name shows that the enum
            // was converted.
            Assert.Contains("[ADA on Friday]", host.Run("get", "http://localhost/hosted.aspx"));
            // A page whose control file does not exist still renders and reports the missing path.
            File.WriteAllText(host.Web("missing.aspx"), Register + "<html><body><form runat=\"server\">" + string.Format(Part, "Missing") + "</form></body></html>");
            string missing = host.Run("get", "http://localhost/missing.aspx");
            Assert.Contains("/UserControls/Missing.ascx", missing);
            // The error's message is shown as text, without its stack trace.
            Assert.Contains("&#39;/UserControls/Missing.ascx&#39;", missing);
            Assert.DoesNotContain(" at System.", missing);
        }

        [Fact]
        public void EditorPartListsAndStoresTheControlsProperties()
        {
            HostRun host = Site();
            // On first load SyncChanges fills the editor from the part; on postback ApplyChanges
            // writes the posted values back. OnPreRender then prints the resulting PropertyValues,
            // HTML-encoded.
            File.WriteAllText(host.Web("edit.aspx"), Register + "<html><body><form runat=\"server\">" + string.Format(Part, "Greeting")
                + "<script runat=\"server\">" + XsltWebPartTests.EditorZone("hosting")
                + "EditorPart editor; protected override void OnLoad(EventArgs e) { base.OnLoad(e); editor = hosting.CreateEditorParts()[0]; Zone(editor); if (IsPostBack) editor.ApplyChanges(); else editor.SyncChanges(); }"
                + "protected override void OnPreRender(EventArgs e) { base.OnPreRender(e); Response.Write(Server.HtmlEncode(hosting.PropertyValues)); }</script></form></body></html>");
            string shown = host.Run("get", "http://localhost/edit.aspx");
            // Each property gets an editor that matches its type: a checkbox for the bool, a
            // drop-down of enum names for the day and a text box for the string.
            Assert.Contains("type=\"checkbox\" name=\"UserControlHostingParametersEditorPart$ctrlLoud\" checked=\"checked\"", shown);
            Assert.Contains("<option selected=\"selected\" value=\"Friday\">Friday</option>", shown);
            Assert.Contains("type=\"text\" value=\"Ada\" name=\"UserControlHostingParametersEditorPart$ctrlName\"", shown);

            // The post leaves out the checkbox, so Loud is saved as False. The saved XML uses
            // double-quoted attributes, so it is written anew rather than kept as stored.
            string saved = host.Run("post", "http://localhost/edit.aspx", "UserControlHostingParametersEditorPart$ctrlName=Bob", "UserControlHostingParametersEditorPart$ctrlDay=Monday");
            Assert.Contains("&lt;Property Name=&quot;Name&quot;&gt;Bob&lt;/Property&gt;", saved);
            Assert.Contains("&lt;Property Name=&quot;Loud&quot;&gt;False&lt;/Property&gt;", saved);
            Assert.Contains("&lt;Property Name=&quot;Day&quot;&gt;Monday&lt;/Property&gt;", saved);
        }
    }
}
