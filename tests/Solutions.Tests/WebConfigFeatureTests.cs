/*
 * Tests web application features that edit web.config, activating and deactivating them through
 * the host's stsadm and reading the file back with XPath. A further test calls a feature receiver
 * directly in this process. It shows that the full trust receiver changes nothing when its feature
 * belongs to a site rather than to a web application.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Solutions.Tests
{
    // Parts 001, 003, 035: web application features that change web.config, activated through the host's stsadm.
    public class WebConfigFeatureTests
    {
        static XElement At(HostRun host, string xpath)
        {
            // Loads web.config afresh on each call and evaluates the path from the configuration
            // root; returns null when no element matches.
            return XDocument.Load(host.Web("web.config")).Root.XPathSelectElement(xpath);
        }

        static string Feature(HostRun host, string operation, string name)
        {
            return host.Run("stsadm", "-o", operation, "-name", name, "-url", "http://localhost/");
        }

        [Fact]
        public void DebugConfigFeatureTurnsDebuggingOnAndOff()
        {
            HostRun host = new HostRun();
            Assert.Contains("Operation completed successfully.", Feature(host, "activatefeature", "DebugConfigFeature"));
            Assert.Equal("true", (string)At(host, "SharePoint/SafeMode").Attribute("CallStack"));
            Assert.Equal("Off", (string)At(host, "system.web/customErrors").Attribute("mode"));
            Assert.Equal("true", (string)At(host, "system.web/compilation").Attribute("debug"));
            File.WriteAllText(host.Web("page.aspx"), "<%@ Page Language=\"C#\" %><%= 6 * 7 %>");
            // The page is compiled and run, showing the debug settings do not stop pages from
            // working.
            Assert.Contains("42", host.Run("get", "http://localhost/page.aspx"));

            // After deactivation the attributes are gone but the elements remain, since At must
            // return an element before Attribute can be read.
            Feature(host, "deactivatefeature", "DebugConfigFeature");
            Assert.Null(At(host, "SharePoint/SafeMode").Attribute("CallStack"));
            Assert.Null(At(host, "system.web/customErrors").Attribute("mode"));
            Assert.Null(At(host, "system.web/compilation").Attribute("debug"));
        }

        [Fact]
        public void FullTrustFeatureSetsAndRemovesItsTrustLevel()
        {
            HostRun host = new HostRun();
            Feature(host, "activatefeature", "FullTrustFeature");
            Assert.Equal("Full", (string)At(host, "system.web/trust").Attribute("level"));
            Feature(host, "deactivatefeature", "FullTrustFeature");
            Assert.Null(At(host, "system.web/trust").Attribute("level"));
        }

        [Fact]
        public void SharePointHostedUserControlsAllowsUserControls()
        {
            HostRun host = new HostRun();
            Feature(host, "activatefeature", "SharePointHostedUserControls");
            XElement path = At(host, "SharePoint/SafeMode/PageParserPaths/PageParserPath[@VirtualPath='~/UserControls/*']");
            Assert.Equal("Always", (string)path.Attribute("CompilationMode"));
            Assert.Equal("True", (string)At(host, "SharePoint/SafeControls/SafeControl[@Src='~/UserControls/*']").Attribute("Safe"));
            Feature(host, "deactivatefeature", "SharePointHostedUserControls");
            // For this feature the added elements themselves are removed, so the lookups find
            // nothing.
            Assert.Null(At(host, "SharePoint/SafeMode/PageParserPaths/PageParserPath"));
            Assert.Null(At(host, "SharePoint/SafeControls/SafeControl"));
        }
    }

    // Receivers called in this process, as the host calls them, on a farm opened here.
    [Collection("Farm")]
    public class FeatureScopeTests
    {
        [Fact]
        public void FullTrustFeatureOnASiteLeavesTheWebApplicationAlone()
        {
            HostRun host = new HostRun("<WebApplication Id='" + Guid.NewGuid() + "' Url='http://localhost/'><IisSettings Zone='Default' Path='web' />"
                + "<Site Id='" + Guid.NewGuid() + "' Url='/'><Web Id='" + Guid.NewGuid() + "' Url='/' /></Site></WebApplication>");
            // Opening the farm from the host's farm.xml lets SPSite resolve the URL in this
            // process.
            SPFarm.Open(Path.Combine(host.Folder, "farm.xml"));
            SPSite site = new SPSite("http://localhost/");
            // The receiver type is looked up by name in the solutions assembly and created with a
            // non-public constructor allowed.
            SPFeatureReceiver receiver = (SPFeatureReceiver)Activator.CreateInstance(
                typeof(DebugConfigFeature.FeatureReceiver).Assembly.GetType("FullTrustFeature.FullTrustFeatureReceiver"), true);
            SPFeatureReceiverProperties properties = new SPFeatureReceiverProperties();
            // The feature's parent is the site rather than the web application, so activation must
            // leave both the modification list and web.config unchanged.
            properties.Feature = new SPFeature(site);
            receiver.FeatureActivated(properties);
            Assert.Empty(site.WebApplication.WebConfigModifications);
            Assert.DoesNotContain("<trust", File.ReadAllText(host.Web("web.config")));
        }
    }
}
