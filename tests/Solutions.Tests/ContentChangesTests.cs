/*
 * Tests the change-log pages of a site collection: a grid view and a tree view. Farm builds a
 * fresh host whose log holds one item update from three days ago. It then activates a feature and
 * saves robots.txt content, and the grid shows those two actions as today's list add and file add.
 * Rows reduces the grid to one short entry per row so that whole result sets can be compared.
 * Later steps edit the farm XML through host.Change and reload the page, and the menu test posts
 * event targets and arguments to narrow the query.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Solutions.Tests
{
    // Part 013: the change log of the site collection as a grid and as a tree, filtered by the four menus.
    public class ContentChangesTests
    {
        const string Grid = "http://localhost/_layouts/Weltevik.Moss2007.ContentChangesOverview/ChangesOverview.aspx";
        const string Tree = "http://localhost/_layouts/Weltevik.Moss2007.ContentChangesOverview/ChangesOverviewTree.aspx";
        /// <summary>
        /// These ids are created once when the class is first used. The same values go into the
        /// farm XML and into the expected token and menu ids, so Farm and the assertions always
        /// agree.
        /// </summary>
        static readonly Guid SiteId = Guid.NewGuid(), WebId = Guid.NewGuid(), ListId = Guid.NewGuid(), PathId = Guid.NewGuid();
        /// <summary>
        /// The web's creation time in round-trip format. The grid test reuses it as the Time of an
        /// added Web change, so that change is recent enough for the default start-time filter,
        /// unlike the three-day-old update.
        /// </summary>
        static readonly string Created = DateTime.UtcNow.ToString("o");

        // An item changed three days ago and deleted since (an old change in the log), then today a new list and a file.
        static HostRun Farm()
        {
            // The deployment path stores a last export change token for this site. Choosing the
            // path in the deployment-path menu limits the grid to changes after that token, and
            // the menu test expects that to leave only the Robots.txt add.
            HostRun host = new HostRun("<ContentDeploymentPath Id='" + PathId + "' Name='To production' SourceServerUri='http://localhost/' SourceSiteCollection='/'>"
                + "<DeploymentStatus ObjectType='Site' Id='" + SiteId + "' LastExportChangeToken='1;1;" + SiteId + ";0;2' /></ContentDeploymentPath>"
                + "<WebApplication Id='" + Guid.NewGuid() + "' Url='http://localhost/'><IisSettings Zone='Default' Path='web' /><Site Id='" + SiteId + "' Url='/'>"
                + "<Web Id='" + WebId + "' Url='/' Title='Home' Created='" + Created + "' Author='carol'><List Id='" + ListId + "' Title='Old' Url='Lists/Old'><Field Name='Title' /></List></Web>"
                + "<Change Number='1' Object='Item' Type='Update' Time='" + DateTime.UtcNow.AddDays(-3).ToString("o") + "' WebId='" + WebId + "' ListId='" + ListId + "' ItemId='1' Url='/Lists/Old/1_.000' /></Site></WebApplication>");
            // Activating the dead link checker adds the BrokenLinks list, which is one of today's
            // two logged changes.
            host.Run("stsadm", "-o", "activatefeature", "-name", "DeadLinkChecker", "-url", "http://localhost/");
            // Saving robots.txt content through its layouts page adds the Robots.txt file, which
            // is the other change.
            host.Run("post", "http://localhost/_layouts/Weltevik.Moss2007.RobotsTxtSolution/RobotsTxtModify.aspx", "tbContent=User-agent: *", "btnSave=Save");
            return host;
        }

        /// <summary>
        /// Returns one comma-joined entry per grid row as 'changeType objectType linkText href'.
        /// The regex captures the href before the text, so groups 4 and 3 are swapped back here.
        /// For the old item the text and href are both /Lists/Old/1_.000, which is why its entry
        /// repeats the URL. A row whose markup doesn't match the pattern is dropped without any
        /// error.
        /// </summary>
        static string Rows(string page)
        {
            return string.Join(",", Regex.Matches(page, "lblChangeType_\\d\">(\\w+)</span></td><td><span id=\"gvChanges_ctl\\d+_lblType_\\d\">(\\w+)</span></td><td><a [^>]*href=\"([^\"]*)\">([^<]*)</a>")
                .Cast<Match>().Select(m => m.Groups[1] + " " + m.Groups[2] + " " + m.Groups[4] + " " + m.Groups[3]));
        }

        [Fact]
        public void GridListsTodaysChangesWithTheirObjectAndUser()
        {
            HostRun host = Farm();
            string page = host.Run("get", Grid);
            // The three-day-old update is missing from the result because the default start time
            // excludes it.
            Assert.Equal("Add List BrokenLinks /Lists/BrokenLinks/AllItems.aspx,Add File Robots.txt /Robots.txt", Rows(page));
            // The user column shows the account with the kind of change in parentheses.
            Assert.Contains("<span id=\"gvChanges_ctl03_lblUser_1\">System Account (Created)</span>", page);
            // A title on the page carries a change token of this site, in the same '1;1;siteId;'
            // shape as the export token in the farm XML.
            Assert.Contains("title=\"1;1;" + SiteId + ";", page);
            // The added Web change has no list or item, so its row takes the user from the web's
            // Author attribute.
            host.Change(farm => farm.Descendants("Site").Single().Add(XElement.Parse("<Change Number='100' Object='Web' Type='Add' Time='" + Created + "' WebId='" + WebId + "' Url='/' />")));
            Assert.Contains("carol (Created)</span>", host.Run("get", Grid));
            // A title and a user name are text, not markup.
            host.Change(farm => { farm.Descendants("Web").Single().SetAttributeValue("Title", "<b>Home</b>"); farm.Descendants("Web").Single().SetAttributeValue("Author", "carol & co"); });
            page = host.Run("get", Grid);
            // Both values come from the Web element edited just above, so these assertions apply
            // to that web's row.
            Assert.Contains(">&lt;b&gt;Home&lt;/b&gt;</a>", page);
            Assert.Contains("carol &amp; co (Created)</span>", page);
        }

        [Fact]
        public void TreeShowsEachUrlSegmentWithItsChanges()
        {
            HostRun host = Farm();
            string page = host.Run("get", Tree);
            // Intermediate URL segments such as /Lists and /Lists/BrokenLinks become plain
            // tvChanges_0 nodes that link to their own path.
            Assert.Contains("class=\"tvChanges_0\" href=\"/Lists\">Lists</a>", page);
            Assert.Contains("class=\"tvChanges_0\" href=\"/Lists/BrokenLinks\">BrokenLinks</a>", page);
            // Leaf nodes carry their change types in the title, here ' Add' with a leading space,
            // and link to the full URL.
            Assert.Contains("title=\" Add\" href=\"/Lists/BrokenLinks/AllItems.aspx\">AllItems.aspx</a>", page);
            Assert.Contains("title=\" Add\" href=\"/Robots.txt\">Robots.txt</a>", page);
        }

        [Fact]
        public void MenusChangeTheQuery()
        {
            HostRun host = Farm();
            // Picking File in the object-type menu and then refreshing removes the file add from
            // the grid. The File entry stays in the menu as a postback link.
            string noFiles = host.Run("post", Grid, "__EVENTTARGET=menuObjecTypes", "__EVENTARGUMENT=File", "+", "btnRefresh=Refresh");
            Assert.Equal("Add List BrokenLinks /Lists/BrokenLinks/AllItems.aspx", Rows(noFiles));
            Assert.Contains("<a id=\"File\" href=\"javascript:\" onclick=\"__doPostBack(&#39;menuObjecTypes&#39;,&#39;File&#39;)\">File</a>", noFiles);

            // Both of today's changes are adds, so filtering out Add leaves the empty-grid label.
            string noAdds = host.Run("post", Grid, "__EVENTTARGET=menuChangeTypes", "__EVENTARGUMENT=Add", "+", "btnRefresh=Refresh");
            Assert.Contains("<span id=\"lblNoChanges\">There are no changes.</span>", noAdds);

            // The All start time brings back the three-day-old update. It is listed first, ahead
            // of today's adds, so rows run from oldest to newest.
            string all = host.Run("post", Grid, "__EVENTTARGET=menuStarttime", "__EVENTARGUMENT=All", "+", "btnRefresh=Refresh");
            Assert.Equal("Update Item /Lists/Old/1_.000 /Lists/Old/1_.000,Add List BrokenLinks /Lists/BrokenLinks/AllItems.aspx,Add File Robots.txt /Robots.txt", Rows(all));

            // With all start times and the deployment path selected, only changes after the path's
            // export token remain. The path's menu id is 'Path_' followed by the id in N format,
            // which is 32 hex digits with no dashes.
            string sinceExport = host.Run("post", Grid, "__EVENTTARGET=menuStarttime", "__EVENTARGUMENT=All", "+", "__EVENTTARGET=menuCDPath", "__EVENTARGUMENT=" + PathId.ToString("N"), "+", "btnRefresh=Refresh");
            Assert.Equal("Add File Robots.txt /Robots.txt", Rows(sinceExport));
            Assert.Contains("id=\"Path_" + PathId.ToString("N") + "\"", sinceExport);
        }
    }
}
