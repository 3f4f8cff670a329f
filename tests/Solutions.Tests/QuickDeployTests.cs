/*
 * Checks two copies of the Quick Deploy pages, one under a longer layouts folder and one under the
 * Plain folder, plus the stsadm commands that read and clear the site's job property.
 * Farm(waiting) builds a content deployment path and a Quick Deploy job, and a root web whose
 * quickdeployjobs bag property holds the job id in upper case. The web also has a Quick Deploy
 * Users group with one member, a Pages library, and a Quick Deploy Items list preloaded with the
 * given number of entries for the job. Waiting counts those entries in the serialized farm, so the
 * tests can see what a page added or cleared.
 */
using System;
using Xunit;

namespace Solutions.Tests
{
    // Parts 017 and 032: two versions of the Quick Deploy pages and stsadm command.
    public class QuickDeployTests
    {
        /// <summary>
        /// Serves both as the job's Id and as the Title of each queued item; Waiting looks for it
        /// exactly as written here, in lower case.
        /// </summary>
        const string Job = "22222222-0000-0000-0000-0000000000bb";
        const string Weltevik = "http://localhost/_layouts/Weltevik.Moss2007.QuickDeployEnhancements/";
        const string Plain = "http://localhost/_layouts/QuickDeployEnhancements/";
        /// <summary>
        /// Query for queuing a page: the site, the item URL and the address to return to. Tests
        /// edit or drop the returnurl part with Replace.
        /// </summary>
        const string Document = "QuickDeployDoc.aspx?SiteUrl=http://localhost&ItemUrl=/Pages/a.aspx&returnurl=/Pages/a.aspx";
        /// <summary>
        /// Form fields of the Start and Clear buttons on the first row of the job repeater.
        /// </summary>
        const string Start = "ctl00$PlaceHolderMain$JobRepeater$ctl01$Start=Start", Clear = "ctl00$PlaceHolderMain$JobRepeater$ctl01$Clear=Clear";

        static HostRun Farm(int waiting)
        {
            string items = "";
            for (int i = 1; i <= waiting; i++)
                items += "<Item ID='" + i + "'><Value Name='Title'>" + Job + "</Value></Item>";
            return new HostRun("<ContentDeploymentPath Id='11111111-0000-0000-0000-0000000000aa' Name='To production' SourceServerUri='http://localhost/' SourceSiteCollection='/' />"
                + "<ContentDeploymentJob Id='" + Job + "' Name='Quick Deploy' PathId='11111111-0000-0000-0000-0000000000aa' IsQuickDeploy='true' />"
                + "<WebApplication Id='" + Guid.NewGuid() + "' Url='http://localhost/'><IisSettings Zone='Default' Path='web' /><Site Id='" + Guid.NewGuid() + "' Url='/'>"
                + "<Web Id='" + Guid.NewGuid() + "' Url='/' Title='Home'><BagProperty Name='quickdeployjobs' Value='" + Job.ToUpper() + "' />"
                + "<Group ID='5' Name='Quick Deploy Users'><User ID='7' Name='jan' /></Group>"
                + "<List Id='" + Guid.NewGuid() + "' Title='Pages' Url='Pages' Template='DocumentLibrary'><Item ID='1' File='Pages/a.aspx' /></List>"
                + "<List Id='" + Guid.NewGuid() + "' Title='Quick Deploy Items' Url='Lists/Quick Deploy Items'><Field Name='Title' /><Field Name='ObjectType' /><Field Name='ObjectUrl' />" + items + "</List>"
                + "<File Url='Pages/a.aspx' Text='page' /></Web></Site></WebApplication>");
        }

        static int Waiting(HostRun host)
        {
            // Splitting on the exact serialized Title value gives one piece more than the number
            // of matches, hence the minus one. For example, two queued items split the text into
            // three pieces and give 2.
            return host.Farm.Split(new[] { "<Value Name=\"Title\" Type=\"System.String\">" + Job + "</Value>" }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void DocumentIsAddedForQuickDeployUsersOnly()
        {
            HostRun host = Farm(0);
            // The LOGON_USER argument sets the requesting user. The group member gets the item
            // queued, a GoBack script to returnurl and a breadcrumb to the library.
            string added = host.Run("get", Weltevik + Document, "LOGON_USER: jan");
            Assert.Contains("The item has been added to the next Quick Deploy job.", added);
            Assert.Contains("function GoBack(){document.location='/Pages/a.aspx';}", added);
            Assert.Contains("<div class=\"ms-titlearea\"><a href=\"/\">Home</a> > <a href=\"/Pages/Forms/AllItems.aspx\">Pages</a></div>", added);
            Assert.Equal(1, Waiting(host));
            // A user outside the group is refused, and nothing is queued, so the count stays 1.
            Assert.Contains("You are not part of the Quick Deploy Users group.", host.Run("get", Weltevik + Document, "LOGON_USER: piet"));
            Assert.Equal(1, Waiting(host));
            // A return address with a quote is a string in the script; without one the page still says the item was added.
            Assert.Contains("document.location='/Pages/Ann\\u0027s.aspx';", host.Run("get", Weltevik + Document.Replace("returnurl=/Pages/a.aspx", "returnurl=/Pages/Ann's.aspx"), "LOGON_USER: jan"));
            // Without returnurl the item is still queued and GoBack points at the web root.
            string noReturn = host.Run("get", Weltevik + Document.Replace("&returnurl=/Pages/a.aspx", ""), "LOGON_USER: jan");
            Assert.Contains("The item has been added to the next Quick Deploy job.", noReturn);
            Assert.Contains("document.location='/';", noReturn);
        }

        [Fact]
        public void PlainVersionAddsTheDocument()
        {
            HostRun host = Farm(0);
            // No user is given here, and the plain page still queues the item.
            Assert.Contains("function GoBack(){document.location='/Pages/a.aspx';}", host.Run("get", Plain + Document));
            Assert.Equal(1, Waiting(host));
            // A return address on another host goes back to the web instead.
            Assert.Contains("document.location='/';", host.Run("get", Plain + Document.Replace("returnurl=/Pages/a.aspx", "returnurl=http://www.example.com/")));
        }

        [Fact]
        public void JobsAreListedStartedAndClearedByQuickDeployUsers()
        {
            HostRun host = Farm(2);
            string page = Weltevik + "QuickDeployInitiate.aspx";
            // With two queued items, the job row shows its name, the quick deploy flag, default
            // times, an Unknown status and a count of 2.
            Assert.Contains("<tr><td>Quick Deploy</td><td>True</td><td>1/1/0001 12:00:00 AM</td><td>Unknown: </td><td>1/1/0001 12:00:00 AM</td><td>2</td>", host.Run("get", page));
            // Start by the group member runs the job, while Clear without a user is refused and
            // leaves both items.
            Assert.Contains("<td>Succeeded: The job completed successfully.</td>", host.Run("post", page, "LOGON_USER: jan", Start));
            Assert.Contains("You are not part of the Quick Deploy Users group.", host.Run("post", page, Clear));
            Assert.Equal(2, Waiting(host));
            // Clear by the group member empties the queue.
            host.Run("post", page, "LOGON_USER: jan", Clear);
            Assert.Equal(0, Waiting(host));
        }

        [Fact]
        public void PlainVersionStartsAndClearsJobs()
        {
            HostRun host = Farm(2);
            string page = Plain + "QuickDeployInitiate.aspx";
            // The plain page starts the job without a user, and the row still counts the 2 waiting
            // items; Clear then empties them.
            Assert.Contains("<td>Succeeded: The job completed successfully.</td><td>1/1/0001 12:00:00 AM</td><td>2</td>", host.Run("post", page, Start));
            host.Run("post", page, Clear);
            Assert.Equal(0, Waiting(host));
        }

        [Fact]
        public void StsadmShowsAndClearsTheProperty()
        {
            HostRun host = Farm(0);
            // quickdeployproperty prints the stored job id. quickdeployproperty2 with -clear
            // removes it, after which the first command reports the property absent, and without
            // -url the second command reports the missing parameter.
            Assert.Contains("Current:\r\n" + Job.ToUpper(), host.Run("stsadm", "-o", "quickdeployproperty", "-url", "http://localhost/"));
            Assert.Contains("Cleared!", host.Run("stsadm", "-o", "quickdeployproperty2", "-url", "http://localhost/", "-clear"));
            Assert.Contains("The property is not present in this Site Collection", host.Run("stsadm", "-o", "quickdeployproperty", "-url", "http://localhost/"));
            Assert.Contains("The url parameter was not specified.", host.Run("stsadm", "-o", "quickdeployproperty2"));
        }
    }
}
