using System.IO;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Xunit;

namespace Solutions.Tests
{
    // Part 041: the Flash web part on a page, and its flashvars editor part.
    public class FlashWebPartTests
    {
        [Fact]
        public void PageEmbedsTheMovie()
        {
            HostRun host = new HostRun();
            // Mono's WebPart.Direction throws NotImplementedException, so the part's own Panel tag cannot render;
            // the page renders the part's contents, as a zone's chrome does inside that tag.
            File.WriteAllText(host.Web("flash.aspx"), @"<%@ Page Language=""C#"" %>
<%@ Register Assembly=""FlashWebPart"" Namespace=""FlashSolution"" TagPrefix=""f"" %>
<script runat=""server"">
protected override void Render(HtmlTextWriter writer) { foreach (Control c in ((Control)flash).Controls) c.RenderControl(writer); }
</script>
<f:FlashWebPart runat=""server"" ID=""flash"" MovieUrl=""/mo'vie.swf"" MovieWidth=""300"" MovieHeight=""200"" Quality=""High""
 AltHtml=""&lt;b&gt;no flash&lt;/b&gt;"" flashvars=""a=1&#10;b=2"" />");
            string response = host.Run("get", "http://localhost/flash.aspx");
            Assert.Contains("<div id=\"flash_SWFObjectContainer\"><b>no flash</b></div>", response);
            Assert.Contains("var params = {\"quality\":\"High\"};var flashvars = {\"a\":\"1\", \"b\":\"2\"};var attributes = {};"
                + "swfobject.embedSWF(\"/mo\\u0027vie.swf\",\"flash_SWFObjectContainer\",\"300\",\"200\",\"6.0.29.0\",\"\",flashvars,params,attributes);", response);
        }

        [Fact]
        public void EditorPartReadsAndWritesFlashVars()
        {
            FlashSolution.FlashWebPart part = new FlashSolution.FlashWebPart();
            part.flashvars = "a=1";
            FlashSolution.FlashVarsEditorPart editor = new FlashSolution.FlashVarsEditorPart();
            // An editor zone hands the part to edit; Mono's System.Web has no EditorZone, so set what it sets.
            typeof(EditorPart).GetField("webPartToEdit", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(editor, part);
            editor.SyncChanges();
            TextBox textbox = (TextBox)((Control)editor).Controls[0];
            Assert.Equal("a=1\n", textbox.Text.Replace("\r", ""));
            textbox.Text = "x=2\ny = 3\nnot a pair";
            Assert.True(editor.ApplyChanges());
            Assert.Equal("x=2\r\ny=3\r\n", part.flashvars);
        }
    }
}
