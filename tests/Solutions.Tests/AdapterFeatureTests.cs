using System.IO;
using Xunit;

namespace Solutions.Tests
{
    // Parts 016, 020, 026, 029: a web application feature schedules a one-time job, the job writes the .browser file,
    // and ASP.NET applies the adapter; deactivation and the job take the file out again.
    public static class AdapterFeature
    {
        public const string Controls = @"<%@ Page Language=""C#"" %>
<%@ Register Assembly=""Microsoft.SharePoint"" Namespace=""Microsoft.SharePoint.WebControls"" TagPrefix=""sp"" %>
<%@ Register Assembly=""Microsoft.SharePoint"" Namespace=""Microsoft.SharePoint.Publishing.WebControls"" TagPrefix=""pub"" %>
<html><body>";

        public static string Install(HostRun host, string feature, string browserFile, string page)
        {
            host.Run("stsadm", "-o", "activatefeature", "-name", feature, "-url", "http://localhost/");
            Assert.Contains("Running", host.Run("timer"));
            Assert.True(File.Exists(host.Web("App_Browsers/" + browserFile)));
            File.WriteAllText(host.Web("page.aspx"), Controls + page + "</body></html>");
            return host.Run("get", "http://localhost/page.aspx");
        }

        public static void Uninstall(HostRun host, string feature, string browserFile)
        {
            host.Run("stsadm", "-o", "deactivatefeature", "-name", feature, "-url", "http://localhost/");
            host.Run("timer");
            Assert.False(File.Exists(host.Web("App_Browsers/" + browserFile)));
            Assert.DoesNotContain("Running", host.Run("timer"));
        }
    }

    public class PublishingScheduleAdapterTests
    {
        [Fact]
        public void ExpirationDateControlActsAsEndDate()
        {
            HostRun host = new HostRun();
            string file = "Weltevik.Moss2007.PublishingScheduleFieldControlAdapterSolution.browser";
            string response = AdapterFeature.Install(host, "PublishingScheduleFieldControlAdapter", file,
                "<pub:PublishingScheduleFieldControl runat='server' FieldName='PublishingExpirationDate' />|<pub:PublishingScheduleFieldControl runat='server' FieldName='PublishingStartDate' />");
            Assert.Contains("<span>End date</span>|<span>Start date</span>", response);
            AdapterFeature.Uninstall(host, "PublishingScheduleFieldControlAdapter", file);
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
            Assert.Equal(2, response.Split(new[] { "lcid=\"1043\"" }, System.StringSplitOptions.None).Length - 1);
            Assert.Contains("lcid=\"1031\"", response);
            AdapterFeature.Uninstall(host, "DateTimeControlAdapter", "DateTimeControlAdapter.browser");
            Assert.Contains("lcid=\"2067\"", host.Run("get", "http://localhost/page.aspx"));
        }
    }

    public class LookupFieldAdapterTests
    {
        [Fact]
        public void NewAndEditFormsGetAPlainSelect()
        {
            HostRun host = new HostRun();
            string response = AdapterFeature.Install(host, "LookupFieldControlAdapter", "LookupFieldControlAdapter.browser",
                "<sp:LookupField runat='server' FieldName='Country' ControlMode='New' /><sp:LookupField runat='server' FieldName='City' ControlMode='Display' />"
                + "cookie afterwards: <%= Request.Cookies[\"WSS_AccessibilityFeature\"] == null %>");
            Assert.Contains("<select name=\"Country\"></select><span></span>cookie afterwards: True", response);
            AdapterFeature.Uninstall(host, "LookupFieldControlAdapter", "LookupFieldControlAdapter.browser");
            Assert.Contains("<input type=\"text\" name=\"Country\"", host.Run("get", "http://localhost/page.aspx"));
        }
    }
}
