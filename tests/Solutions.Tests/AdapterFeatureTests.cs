/*
 * Each test activates an adapter feature through the host, runs the timer so the feature's job
 * writes its .browser file into App_Browsers, then requests a page built from the test's markup
 * and checks the adapted output. Every test then deactivates the feature, runs the timer again,
 * and requests the same page.aspx. The second request shows the unadapted output, which proves the
 * first result came from the adapter.
 */
using System.IO;
using Xunit;

namespace Solutions.Tests
{
    // Parts 016, 020, 026, 029: a web application feature schedules a one-time job, the job writes the .browser file,
    // and ASP.NET applies the adapter; deactivation and the job take the file out again.
    public static class AdapterFeature
    {
        /// <summary>
        /// The page header that Install puts before each test's markup. It registers the sp, pub
        /// and wp tag prefixes and uses C#, so inline expressions such as the one in the lookup
        /// test compile.
        /// </summary>
        public const string Controls = @"<%@ Page Language=""C#"" %>
<%@ Register Assembly=""Microsoft.SharePoint"" Namespace=""Microsoft.SharePoint.WebControls"" TagPrefix=""sp"" %>
<%@ Register Assembly=""Microsoft.SharePoint"" Namespace=""Microsoft.SharePoint.Publishing.WebControls"" TagPrefix=""pub"" %>
<%@ Register Assembly=""Microsoft.SharePoint"" Namespace=""Microsoft.SharePoint.WebPartPages"" TagPrefix=""wp"" %>
<html><body>";

        /// <summary>
        /// The order matters here. The feature is activated, and then the timer runs the job. The
        /// .browser file must exist before the page is written and requested, or the request would
        /// render without the adapter. The method returns the body of that first request.
        /// </summary>
        public static string Install(HostRun host, string feature, string browserFile, string page)
        {
            host.Run("stsadm", "-o", "activatefeature", "-name", feature, "-url", "http://localhost/");
            host.Run("timer");
            Assert.True(File.Exists(host.Web("App_Browsers/" + browserFile)));
            File.WriteAllText(host.Web("page.aspx"), Controls + page + "</body></html>");
            return host.Run("get", "http://localhost/page.aspx");
        }

        /// <summary>
        /// Install leaves page.aspx in place, so callers request it again after this method to see
        /// the output without the adapter.
        /// </summary>
        public static void Uninstall(HostRun host, string feature, string browserFile)
        {
            host.Run("stsadm", "-o", "deactivatefeature", "-name", feature, "-url", "http://localhost/");
            host.Run("timer");
            Assert.False(File.Exists(host.Web("App_Browsers/" + browserFile)));
        }
    }

    public class PublishingScheduleAdapterTests
    {
        [Fact]
        public void ExpirationDateControlActsAsEndDate()
        {
            HostRun host = new HostRun();
            string file = "Weltevik.Moss2007.PublishingScheduleFieldControlAdapterSolution.browser";
            // The feature is activated here by itself, and the timer runs twice. The first run
            // must report the job and the second must run nothing, which shows the job is
            // scheduled to run only once.
            host.Run("stsadm", "-o", "activatefeature", "-name", "PublishingScheduleFieldControlAdapter", "-url", "http://localhost/");
            Assert.Contains("Running PublishingScheduleFieldControlAdapterJobDefinition", host.Run("timer"));
            Assert.DoesNotContain("Running", host.Run("timer"));
            string response = AdapterFeature.Install(host, "PublishingScheduleFieldControlAdapter", file,
                "<pub:PublishingScheduleFieldControl runat='server' FieldName='PublishingExpirationDate' />|<pub:PublishingScheduleFieldControl runat='server' FieldName='PublishingStartDate' />");
            // With the adapter, the control for the expiration date shows "End date" while the
            // start date control keeps "Start date".
            Assert.Contains("<span>End date</span>|<span>Start date</span>", response);
            AdapterFeature.Uninstall(host, "PublishingScheduleFieldControlAdapter", file);
            // Without the adapter, both controls show "Start date", so the "End date" at 673 comes
            // only from the adapter.
            Assert.Contains("<span>Start date</span>|<span>Start date</span>", host.Run("get", "http://localhost/page.aspx"));
        }
    }

    public class SeoSlugsAdapterTests
    {
        [Fact]
        public void CreatePageLoadsTheSlugScript()
        {
            HostRun host = new HostRun();
            AdapterFeature.Install(host, "SeoSlugsCreatePageControlAdapter", "SeoSlugsCreatePageAdapter.browser", "");
            string script = "<script type=\"text/javascript\" src=\"/_layouts/Weltevik.Moss2007.SeoSlugsSolution/SeoSlugs.en.js\"></script></head>";
            Assert.Contains(script, host.Run("get", "http://localhost/_layouts/CreatePage.aspx"));
            Assert.Contains("function SeoSlug(title)", host.Run("get", "http://localhost/_layouts/Weltevik.Moss2007.SeoSlugsSolution/SeoSlugs.en.js"));
            AdapterFeature.Uninstall(host, "SeoSlugsCreatePageControlAdapter", "SeoSlugsCreatePageAdapter.browser");
            Assert.DoesNotContain("SeoSlugs.en.js", host.Run("get", "http://localhost/_layouts/CreatePage.aspx"));
        }
    }

    public class DateTimeAdapterTests
    {
        [Fact]
        public void BelgianLocalesRenderAsDutch()
        {
            HostRun host = new HostRun();
            string response = AdapterFeature.Install(host, "DateTimeControlAdapter", "DateTimeControlAdapter.browser",
                "<sp:DateTimeControl runat='server' LocaleId='2067' /><sp:DateTimeControl runat='server' LocaleId='2060' /><sp:DateTimeControl runat='server' LocaleId='1031' />");
            // Splitting on the marker gives one more piece than there are matches. For example,
            // two matches give three pieces, and 3 - 1 = 2. So exactly the two controls with
            // LocaleId 2067 and 2060 must render with lcid 1043. The 1031 control must keep its
            // own value.
            Assert.Equal(2, response.Split(new[] { "lcid=\"1043\"" }, System.StringSplitOptions.None).Length - 1);
            Assert.Contains("lcid=\"1031\"", response);
            AdapterFeature.Uninstall(host, "DateTimeControlAdapter", "DateTimeControlAdapter.browser");
            // Without the adapter, the stub writes each LocaleId unchanged.
            Assert.Contains("lcid=\"2067\"", host.Run("get", "http://localhost/page.aspx"));
        }
    }

    public class LookupFieldAdapterTests
    {
        [Fact]
        public void NewAndEditFormsGetAPlainSelect()
        {
            HostRun host = new HostRun();
            // The first control is in New mode and the second in Display mode. The inline
            // expression runs after both controls and reports whether the accessibility cookie is
            // absent from the request at that point.
            string response = AdapterFeature.Install(host, "LookupFieldControlAdapter", "LookupFieldControlAdapter.browser",
                "<sp:LookupField runat='server' FieldName='Country' ControlMode='New' /><sp:LookupField runat='server' FieldName='City' ControlMode='Display' />"
                + "cookie afterwards: <%= Request.Cookies[\"WSS_AccessibilityFeature\"] == null %>");
            // The stub renders a select only when the accessibility cookie is "true". So the
            // adapter must produce the select in New mode. It must also leave no such cookie in
            // Request.Cookies, which is why "True" is expected. The Display control renders an
            // empty span.
            Assert.Contains("<select name=\"Country\"></select><span></span>cookie afterwards: True", response);
            AdapterFeature.Uninstall(host, "LookupFieldControlAdapter", "LookupFieldControlAdapter.browser");
            // Without the adapter and without the cookie, the stub falls back to the autocomplete
            // text input.
            Assert.Contains("<input type=\"text\" name=\"Country\"", host.Run("get", "http://localhost/page.aspx"));
        }
    }

    public class CewpUriRewriterTests
    {
        [Fact]
        public void ContentEditorLinksBecomeRootRelative()
        {
            HostRun host = new HostRun();
            // The markup is HTML-encoded inside the attributes. The Content holds three links: one
            // to an external host, an image on localhost, and a link to other.example. A
            // RichHtmlField follows, holding one more link to other.example.
            string page = "<wp:ContentEditorWebPart runat='server' Content='&lt;a href=\"http://www.weltevik.example/docs/a.aspx\"&gt;a&lt;/a&gt;&lt;img src=\"http://localhost/i.png\"/&gt;&lt;a href=\"http://other.example/x\"&gt;x&lt;/a&gt;' />"
                + "|<pub:RichHtmlField runat='server' ItemFieldValue='&lt;a href=\"http://other.example/x/y\"&gt;x&lt;/a&gt;' />";
            string response = AdapterFeature.Install(host, "CewpUriRewriter", "CEWPUriRewriter.browser", page);
            // The first two links lose their scheme and host and keep only the path. The
            // other.example link in the Content Editor part stays absolute.
            Assert.Contains("<a href=\"/docs/a.aspx\">a</a><img src=\"/i.png\"/><a href=\"http://other.example/x\">x</a>", response);
            // In the RichHtmlField, the other.example link is expected to become root-relative as
            // well.
            Assert.Contains("|<a href=\"/x/y\">x</a>", response);
            AdapterFeature.Uninstall(host, "CewpUriRewriter", "CEWPUriRewriter.browser");
            Assert.Contains("<a href=\"http://www.weltevik.example/docs/a.aspx\">", host.Run("get", "http://localhost/page.aspx"));
        }
    }

    // Mono's System.Web has no WebPartManager: the adapters of 030 and 040 stop at WebPartManager.GetCurrentWebPartManager.
    public class WebPartManagerAdapterTests
    {
        /// <summary>
        /// This is the error text as it appears HTML-encoded in the response, with &amp;#39;
        /// standing for the apostrophe.
        /// </summary>
        const string Stop = "expected class &#39;System.Web.UI.WebControls.WebParts.WebPartManager&#39;";

        [Fact]
        public void PageViewerAdapterIsAppliedAndStopsAtMonosMissingWebPartManager()
        {
            HostRun host = new HostRun();
            string page = "<wp:PageViewerWebPart runat='server' Title='Weltevik' ContentLink='http://www.weltevik.example/' />";
            // With the adapter applied, the page shows the error instead of the frame. After
            // uninstall, the stub's own div and iframe render again.
            Assert.Contains(Stop, AdapterFeature.Install(host, "PageViewerWebPartNoFrames", "PageViewerWebPartAdapter.browser", page));
            AdapterFeature.Uninstall(host, "PageViewerWebPartNoFrames", "PageViewerWebPartAdapter.browser");
            Assert.Contains("<div class=\"UserGeneric\"", host.Run("get", "http://localhost/page.aspx"));
        }

        [Fact]
        public void WebPartZoneAdapterIsAppliedAndStopsAtMonosMissingWebPartManager()
        {
            HostRun host = new HostRun();
            string page = "<wp:WebPartZone runat='server'><wp:ContentEditorWebPart runat='server' Content='zone content' /></wp:WebPartZone>";
            Assert.Contains(Stop, AdapterFeature.Install(host, "WebPartZoneAdapter", "WebPartZoneAdapter.browser", page));
            AdapterFeature.Uninstall(host, "WebPartZoneAdapter", "WebPartZoneAdapter.browser");
            // Carriage returns are removed, so the expected "\n\t" layout matches whatever newline
            // style the response uses. The div is the part's begin tag, with the writer's
            // indentation.
            Assert.Contains("<table class=\"ms-webpartzone\"><tr><td><div>\n\tzone content\n</div></td></tr></table>", host.Run("get", "http://localhost/page.aspx").Replace("\r", ""));
        }
    }

    public class RichImageFieldAdapterTests
    {
        [Fact]
        public void DisplayModeImageGetsTheCssClass()
        {
            HostRun host = new HostRun();
            string page = "<pub:RichImageField runat='server' CssClass='framed' ItemFieldValue='&lt;img src=\"/i.png\" /&gt;' />";
            // In display mode, the adapter moves the control's CssClass onto the img tag.
            Assert.Contains("<img class=\"framed\" src=\"/i.png\" />", AdapterFeature.Install(host, "RichImageFieldControlAdapter", "RichImageFieldControlAdapter.browser", page));
            // ControlMode=Edit in the query string puts the control in edit mode. There the image
            // keeps no class and gets an "Edit picture" link, even while the adapter is installed.
            Assert.Contains("<img src=\"/i.png\" /><a href=\"#\">Edit picture</a>", host.Run("get", "http://localhost/page.aspx?ControlMode=Edit"));
            AdapterFeature.Uninstall(host, "RichImageFieldControlAdapter", "RichImageFieldControlAdapter.browser");
            Assert.Contains("<img src=\"/i.png\" />", host.Run("get", "http://localhost/page.aspx"));
        }
    }

    public class WebPartManagerScriptAdapterTests
    {
        [Fact]
        public void WebPartManagerIsFollowedByTheOffsetScript()
        {
            HostRun host = new HostRun();
            string response = AdapterFeature.Install(host, "SPWebPartManagerControlAdapter", "SPWebPartManager_ControlAdapter.browser", "<wp:SPWebPartManager runat='server' />");
            // The adapter writes the offset script into the page together with the web part
            // manager's own output. Removing the adapter removes the script.
            Assert.Contains("function MSOLayout_GetRealOffset(StartingObject, OffsetType, EndParent)", response);
            AdapterFeature.Uninstall(host, "SPWebPartManagerControlAdapter", "SPWebPartManager_ControlAdapter.browser");
            Assert.DoesNotContain("MSOLayout_GetRealOffset", host.Run("get", "http://localhost/page.aspx"));
        }
    }
}
