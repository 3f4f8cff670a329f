extern alias flash041;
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
        // 009 (in Weltevik.Solutions) and 041 (FlashWebPart) both name their part FlashSolution.FlashWebPart, and a page compiles
        // against every assembly in bin: the page makes the part of the assembly it names and sets its properties as the parser would.
        // Mono's WebPart.Direction throws, so the page renders the part's contents, as a zone's chrome does inside the part's tag.
        internal static string FlashPage(string assembly, params string[] properties)
        {
            // Each "Name=value" is split at the first '=' only, so a value like "a=1\nb=2" keeps
            // its own '='.
            string set = "";
            foreach (string property in properties)
            {
                string[] pair = property.Split(new[] { '=' }, 2);
                // Escapes the value for a C# string literal. Backslashes go first, or the
                // backslashes added for quotes and newlines would be doubled.
                set += " Set(\"" + pair[0] + "\", \"" + pair[1].Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\");";
            }
            // Set converts the text with the property type's TypeConverter, as the page parser
            // does with tag attributes. Passing true to Type.GetType makes a wrong assembly name
            // fail at once.
            return "<%@ Page Language=\"C#\" %><%@ Import Namespace=\"System.Web.UI.WebControls.WebParts\" %><%@ Import Namespace=\"System.ComponentModel\" %><script runat=\"server\">WebPart flash;"
                + " void Set(string name, string value) { System.Reflection.PropertyInfo p = flash.GetType().GetProperty(name); p.SetValue(flash, TypeDescriptor.GetConverter(p.PropertyType).ConvertFromString(value), null); }"
                + " protected override void OnInit(EventArgs e) { base.OnInit(e); flash = (WebPart)Activator.CreateInstance(Type.GetType(\"FlashSolution.FlashWebPart, " + assembly + "\", true)); flash.ID = \"flash\";" + set + " Form.Controls.Add(flash); }"
                + " protected override void Render(HtmlTextWriter writer) { foreach (Control c in ((Control)flash).Controls) c.RenderControl(writer); }</script><html><body><form runat=\"server\"></form></body></html>";
        }

        [Fact]
        public void PageEmbedsTheMovie()
        {
            HostRun host = new HostRun();
            // Mono's WebPart.Direction throws NotImplementedException, so the part's own Panel tag cannot render;
            // the page renders the part's contents, as a zone's chrome does inside that tag.
            File.WriteAllText(host.Web("flash.aspx"), FlashPage("FlashWebPart", "MovieUrl=/mo'vie.swf", "MovieWidth=300", "MovieHeight=200", "Quality=High", "AltHtml=<b>no flash</b>", "flashvars=a=1\nb=2"));
            string response = host.Run("get", "http://localhost/flash.aspx");
            Assert.Contains("<div id=\"flash_SWFObjectContainer\"><b>no flash</b></div>", response);
            Assert.Contains("var params = {\"quality\":\"High\"};var flashvars = {\"a\":\"1\", \"b\":\"2\"};var attributes = {};"
                + "swfobject.embedSWF(\"/mo\\u0027vie.swf\",\"flash_SWFObjectContainer\",\"300\",\"200\",\"6.0.29.0\",\"\",flashvars,params,attributes);", response);
        }

        [Fact]
        public void EditorPartReadsAndWritesFlashVars()
        {
            flash041::FlashSolution.FlashWebPart part = new flash041::FlashSolution.FlashWebPart();
            part.flashvars = "a=1";
            flash041::FlashSolution.FlashVarsEditorPart editor = new flash041::FlashSolution.FlashVarsEditorPart();
            // An editor zone hands the part to edit; Mono's System.Web has no EditorZone, so set what it sets.
            typeof(EditorPart).GetField("webPartToEdit", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(editor, part);
            // SyncChanges fills the text box from the part, adding a line break after each pair.
            editor.SyncChanges();
            TextBox textbox = (TextBox)((Control)editor).Controls[0];
            Assert.Equal("a=1\n", textbox.Text.Replace("\r", ""));
            // "y = 3" is trimmed to y=3 and "not a pair" is dropped; each kept pair is stored with
            // "\r\n".
            textbox.Text = "x=2\ny = 3\nnot a pair";
            Assert.True(editor.ApplyChanges());
            Assert.Equal("x=2\r\ny=3\r\n", part.flashvars);
            // A key on two lines keeps its last value, in the editor part and in the stored property.
            textbox.Text = "x=2\nx=4";
            Assert.True(editor.ApplyChanges());
            Assert.Equal("x=4\r\n", part.flashvars);
            part.flashvars = "y=1\ny=5";
            Assert.Equal("y=5\r\n", part.flashvars);
        }
    }

    // Part 009: the SharePoint Flash web part on a page, and its editor part as an editor zone drives it.
    public class FlashSolutionTests
    {
        /// <summary>
        /// Shared by both tests. flashvars uses "\n" between pairs.
        /// </summary>
        static readonly string[] Settings = { "MovieUrl=/movie.swf", "MovieWidth=300", "MovieHeight=200", "XIMovieUrl=/install.swf", "AltHtml=<b>no flash</b>", "flashvars=a=1\nb=2" };

        [Fact]
        public void PageEmbedsTheMovie()
        {
            HostRun host = new HostRun();
            File.WriteAllText(host.Web("flash.aspx"), FlashWebPartTests.FlashPage("Weltevik.Solutions", Settings));
            string response = host.Run("get", "http://localhost/flash.aspx");
            Assert.Contains("<div id=\"flash_SWFObjectContainer\"><b>no flash</b></div>", response);
            // XIMovieUrl is passed as the sixth argument of embedSWF; part 041 passes an empty
            // string there.
            Assert.Contains("swfobject.embedSWF(\"/movie.swf\",\"flash_SWFObjectContainer\",\"300\",\"200\",\"6.0.29.0\",\"/install.swf\",flashvars,params,attributes);", response);
            // A quote in the movie's URL stays inside the script's string.
            File.WriteAllText(host.Web("quoted.aspx"), FlashWebPartTests.FlashPage("Weltevik.Solutions", "MovieUrl=/\"Intro\".swf"));
            Assert.Contains("swfobject.embedSWF(\"/\\\"Intro\\\".swf\",", host.Run("get", "http://localhost/quoted.aspx"));
        }

        [Fact]
        public void EditorPartShowsAndWritesTheMovieSettings()
        {
            HostRun host = new HostRun();
            // Mono's WebPart has no CreateEditorParts, which FlashWebPart overrides: the page makes the editor part itself.
            // The part is not on the page (Mono's WebPart cannot render its tag); the editor part is, as in an editor zone.
            string page = FlashWebPartTests.FlashPage("Weltevik.Solutions", Settings).Replace(" Form.Controls.Add(flash);", "").Replace(" protected override void Render(HtmlTextWriter writer) { foreach (Control c in ((Control)flash).Controls) c.RenderControl(writer); }",
                XsltWebPartTests.EditorZone("flash") + " EditorPart editor; protected override void OnLoad(EventArgs e) { base.OnLoad(e); editor = (EditorPart)Activator.CreateInstance(Type.GetType(\"FlashSolution.FlashEditorPart, Weltevik.Solutions\", true));"
                + " Zone(editor); } protected override void OnLoadComplete(EventArgs e) { base.OnLoadComplete(e); if (IsPostBack) editor.ApplyChanges(); editor.SyncChanges(); }"
                + " protected override void OnPreRenderComplete(EventArgs e) { base.OnPreRenderComplete(e); foreach (string name in new[] { \"MovieUrl\", \"XIMovieUrl\", \"Version\", \"AltHtml\" }) Response.Write(\"[\" + flash.GetType().GetProperty(name).GetValue(flash, null) + \"]\"); }");
            File.WriteAllText(host.Web("edit.aspx"), page);
            string shown = host.Run("get", "http://localhost/edit.aspx");
            Assert.Contains("Flash Movie Settings", shown);
            Assert.Contains("Flash Fallback Settings", shown);
            // Each help link must be on the page and must also be served by the host.
            foreach (string help in new[] { "/_layouts/Contoso.Moss2007.FlashSolution/FlashMovieSettings.htm", "/_layouts/Contoso.Moss2007.FlashSolution/FlashFallbackSettings.htm" })
            {
                Assert.Contains("window.open(&#39;" + help + "&#39;", shown);
                Assert.StartsWith("HTTP 200", host.Run("get", "http://localhost" + help));
            }
            Assert.Contains("[/movie.swf][/install.swf][6.0.29.0][<b>no flash</b>]", shown);
            Assert.Contains("a=1\nb=2\n</textarea>", shown.Replace("\r", ""));

            // ctl11 and ctl39 are generated control names, so they change if the editor part adds
            // or reorders controls.
            string saved = host.Run("post", "http://localhost/edit.aspx", "FlashEditorPart$ctl11=/new.swf", "FlashEditorPart$MinimalVersion_EDITOR=9.0.0", "FlashEditorPart$FlashVariables=x=4\nx=5",
                "FlashEditorPart$althtml_EDITOR=<i>old</i>", "FlashEditorPart$ctl39=/xi.swf");
            Assert.Contains("[/new.swf][/xi.swf][9.0.0][<i>old</i>]", saved);
            // Of the two values for x, only the last is kept.
            Assert.Contains("\tx=5\n</textarea>", saved.Replace("\r", ""));
        }
    }
}
