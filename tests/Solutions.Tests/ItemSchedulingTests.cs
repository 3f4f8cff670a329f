/*
 * Runs the EnableItemSchedulingOnSite tool under mono against a farm with a publishing root web
 * and a plain subweb, each holding a Pages library, and checks which library the tool changed. The
 * tool finds the farm through the SHAREPOINT_CONTENT environment variable rather than through an
 * argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Solutions.Tests
{
    // Part 008: the console tool turns on item scheduling in the Pages library of each publishing web.
    public class ItemSchedulingTests
    {
        static string Tool(HostRun host, params string[] args)
        {
            // Unlike HostRun.Run, arguments are joined without quotes.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EnableItemSchedulingOnSite.exe") + "\" " + string.Join(" ", args));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["SHAREPOINT_CONTENT"] = Path.Combine(host.Folder, "farm.xml");
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static string Pages()
        {
            // Each call makes a new list ID, so the two webs get distinct libraries; both date
            // fields start hidden.
            return "<List Id='" + Guid.NewGuid() + "' Title='Pages' Url='Pages' Template='DocumentLibrary'>"
                + "<Field ID='51d39414-03dc-4bd0-b777-d3e20cb350f7' Name='PublishingStartDate' Type='DateTime' Hidden='TRUE' />"
                + "<Field ID='a990e64f-faa3-49c1-aafa-885fda79de62' Name='PublishingExpirationDate' Type='DateTime' Hidden='TRUE' /></List>";
        }

        [Fact]
        public void ToolEnablesSchedulingOnPublishingWebs()
        {
            // Only the root web carries the publishing property.
            HostRun host = new HostRun("<WebApplication Id='" + Guid.NewGuid() + "' Url='http://localhost/'><IisSettings Zone='Default' Path='web' />"
                + "<Site Id='" + Guid.NewGuid() + "' Url='/'><Web Id='" + Guid.NewGuid() + "' Url='/'><Property Name='__PublishingFeatureActivated' Value='True' />" + Pages() + "</Web>"
                + "<Web Id='" + Guid.NewGuid() + "' Url='/plain'>" + Pages() + "</Web></Site></WebApplication>");
            // Without a URL, the tool prints its usage.
            Assert.Contains("usage: Program.exe <http://localhost>", Tool(host));

            string output = Tool(host, "http://localhost/");
            Assert.Contains("Site Url: /\n/\nFinished", output.Replace("\r", ""));
            // Descendants returns lists in document order, so pages[0] is the root web's library
            // and pages[1] the plain web's.
            XElement[] pages = XElement.Parse(host.Farm).Descendants("List").ToArray();
            Assert.Equal("true", (string)pages[0].Attribute("EnableModeration"));
            Assert.Equal("true", (string)pages[0].Attribute("EnableMinorVersions"));
            // Two receivers of the same class are added, ItemUpdating before ItemAdded, and the
            // date fields are no longer hidden.
            Assert.Equal(new[] { "ItemUpdating", "ItemAdded" }, pages[0].Elements("EventReceiver").Select(r => (string)r.Attribute("Type")));
            Assert.All(pages[0].Elements("EventReceiver"), r => Assert.Equal("Microsoft.SharePoint.Publishing.Internal.ScheduledItemEventReceiver", (string)r.Attribute("Class")));
            Assert.DoesNotContain(pages[0].Elements("Field"), f => f.Attribute("Hidden") != null);
            // The plain web's library stays unmoderated and keeps both hidden fields.
            Assert.Equal("false", (string)pages[1].Attribute("EnableModeration"));
            Assert.Equal(2, pages[1].Elements("Field").Count(f => f.Attribute("Hidden") != null));
        }
    }
}
