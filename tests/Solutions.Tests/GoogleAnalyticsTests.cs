/*
 * Checks the Google Analytics loader control and its settings page against a farm where tracker
 * codes and switches are web properties named per zone, with a suffix such as _Default or
 * _Internet. Site() sets the codes on the root web only, so pages under /sub show inherited
 * behaviour, while /off overrides the Default code with an empty value. Tests request the pages
 * through HostRun with different host names, headers and query strings, and read the stored
 * settings back from farm.xml.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Solutions.Tests
{
    // Part 011: the Google Analytics loader on pages of webs with their own or inherited settings, and its settings page.
    public class GoogleAnalyticsTests
    {
        /// <summary>
        /// Script the loader writes when it tracks; {0} takes the tracker code.
        /// </summary>
        const string Tracker = "_gat._getTracker(\"{0}\");pageTracker._trackPageview();";

        static HostRun Site()
        {
            // Requests to localhost fall in the Default zone and those to the alternate URL in the
            // Internet zone, so the root web's UA-1 and UA-2 apply by zone.
            HostRun host = new HostRun("<WebApplication Id='" + Guid.NewGuid() + "' Url='http://localhost/'><AlternateUrl Url='http://www.weltevik.example/' Zone='Internet' /><IisSettings Zone='Default' Path='web' />"
                + "<Site Id='" + Guid.NewGuid() + "' Url='/'><Web Id='" + Guid.NewGuid() + "' Url='/'><Property Name='GoogleAnalyticsTrackerCode_Default' Value='UA-1' /><Property Name='GoogleAnalyticsTrackerCode_Internet' Value='UA-2' /></Web>"
                + "<Web Id='" + Guid.NewGuid() + "' Url='/sub' /><Web Id='" + Guid.NewGuid() + "' Url='/off'><Property Name='GoogleAnalyticsTrackerCode_Default' Value='' /></Web></Site></WebApplication>");
            string page = "<%@ Page Language=\"C#\" %><%@ Register TagPrefix=\"ga\" Namespace=\"GoogleAnalyticsSolution\" Assembly=\"Weltevik.Solutions\" %><html><body><ga:GoogleAnalyticsLoader runat=\"server\" /></body></html>";
            // The same loader page goes into both subweb folders; /sub has no properties of its
            // own.
            foreach (string folder in new[] { "sub", "off" })
            {
                Directory.CreateDirectory(host.Web(folder));
                File.WriteAllText(host.Web(folder + "/ga.aspx"), page);
            }
            return host;
        }

        static string Property(HostRun host, string web, string name)
        {
            // Returns null when the web has no such property, and the stored text, possibly empty,
            // when it has one. Single throws if no web has that URL.
            return XElement.Parse(host.Farm).Descendants("Web").Single(w => (string)w.Attribute("Url") == web).Elements("Property")
                .Where(p => (string)p.Attribute("Name") == name).Select(p => (string)p.Attribute("Value")).SingleOrDefault();
        }

        [Fact]
        public void LoaderTracksWithTheInheritedCodeOfTheZone()
        {
            HostRun host = Site();
            Assert.Contains(string.Format(Tracker, "UA-1"), host.Run("get", "http://localhost/sub/ga.aspx"));
            Assert.Contains(string.Format(Tracker, "UA-2"), host.Run("get", "http://www.weltevik.example/sub/ga.aspx"));
            Assert.DoesNotContain("_getTracker", host.Run("get", "http://localhost/off/ga.aspx"));
            // A logged-on user and edit mode each turn tracking off until the root web enables
            // them.
            Assert.DoesNotContain("_getTracker", host.Run("get", "http://localhost/sub/ga.aspx", "LOGON_USER: alice"));
            Assert.DoesNotContain("_getTracker", host.Run("get", "http://localhost/sub/ga.aspx?ControlMode=Edit"));

            // Adds both switches to the root web, which is the first Web in the farm, and /sub
            // inherits them on the next request.
            host.Change(farm => farm.Descendants("Web").First().Add(new XElement("Property", new XAttribute("Name", "GoogleAnalyticsTrackAuthenticated_Default"), new XAttribute("Value", "True")),
                new XElement("Property", new XAttribute("Name", "GoogleAnalyticsTrackEditMode_Default"), new XAttribute("Value", "True"))));
            Assert.Contains(string.Format(Tracker, "UA-1"), host.Run("get", "http://localhost/sub/ga.aspx", "LOGON_USER: alice"));
            Assert.Contains(string.Format(Tracker, "UA-1"), host.Run("get", "http://localhost/sub/ga.aspx?ControlMode=Edit"));
        }

        [Fact]
        public void SettingsPageShowsAndStoresTheZonesSettings()
        {
            HostRun host = Site();
            string page = "http://localhost/sub/_layouts/GoogleAnalyticsSolution/ManageGoogleAnalytics.aspx";
            string shown = host.Run("get", page);
            // With nothing set on /sub, the page shows the Default zone, that zone's URLs and the
            // code inherited from the root web.
            Assert.Contains("<option selected=\"selected\" value=\"Default\">Default</option>", shown);
            Assert.Contains("<span id=\"lblZoneUrls\">http://localhost</span>", shown);
            Assert.Contains("<span id=\"lblParentCode\">UA-1</span>", shown);
            Assert.Contains("<span id=\"lblParentTA\">This setting is not set on ParentWebs</span>", shown);

            // Saving stores the override code and the two switches as properties of /sub, for the
            // selected zone only.
            Assert.Contains("<span id=\"lblStatus\">Saved...</span>", host.Run("post", page, "TrackerCode=rbOverride", "tbWebTrackerCode=UA-9", "TrackAuthenticated=rbTAEnabled", "TrackEditMode=rbTEDisabled", "btnSave=Save"));
            Assert.Equal("UA-9", Property(host, "/sub", "GoogleAnalyticsTrackerCode_Default"));
            Assert.Equal("True", Property(host, "/sub", "GoogleAnalyticsTrackAuthenticated_Default"));
            Assert.Equal("False", Property(host, "/sub", "GoogleAnalyticsTrackEditMode_Default"));

            string internet = host.Run("post", page, "ddlZone=Internet", "+", "ddlZone=Internet", "TrackerCode=rbDisable", "TrackAuthenticated=rbTAInherit", "TrackEditMode=rbTEInherit", "btnSave=Save");
            Assert.Contains("<span id=\"lblZoneUrls\">http://www.weltevik.example</span>", internet);
            // Disabling the Internet zone stores an empty code for that zone and leaves the
            // Default zone's code as it was.
            Assert.Equal("", Property(host, "/sub", "GoogleAnalyticsTrackerCode_Internet"));
            Assert.Equal("UA-9", Property(host, "/sub", "GoogleAnalyticsTrackerCode_Default"));
        }
    }
}
