/*
 * Exercises application pages under _layouts and _admin, plus a custom error module, by rendering
 * them through HostRun's get and post commands. Results are checked in both the returned HTML and
 * the saved farm.xml. LayoutsPageTests.Farm builds a root web with a chain of content types, a
 * Documents list using a child type, a robots.txt file, and a /sub web with another child type.
 * CustomErrorPageTests reuses that farm and adds a page in /sub whose web part throws on every
 * request.
 */
using System;
using System.IO;
using Xunit;

namespace Solutions.Tests
{
    // Parts 002, 018, 023: layouts and Central Administration pages through the host's get and post.
    public class LayoutsPageTests
    {
        /// <summary>
        /// Content type ids extend their parent's id, so 0x010100A1 is the ancestor of the list's
        /// 0x010100A100B2 and of the sub-web's 0x010100A1C3.
        /// </summary>
        public static HostRun Farm()
        {
            return new HostRun("<WebApplication Id='" + Guid.NewGuid() + "' Url='http://localhost/'><IisSettings Zone='Default' Path='web' />"
                + "<Site Id='" + Guid.NewGuid() + "' Url='/'><Web Id='" + Guid.NewGuid() + "' Url='/'>"
                + "<ContentType Id='0x0101' Name='Document' /><ContentType Id='0x010100A1' Name='Contract' />"
                + "<List Id='" + Guid.NewGuid() + "' Title='Documents' Url='Shared Documents'><ContentType Id='0x010100A100B2' Name='Contract' /></List>"
                + "<File Url='Robots.txt' TimeLastModified='2026-01-02T03:04:05' ModifiedBy='Jan' Text='User-agent: *' /></Web>"
                + "<Web Id='" + Guid.NewGuid() + "' Url='/sub'><ContentType Id='0x010100A1C3' Name='Framework contract' /></Web></Site></WebApplication>");
        }

        [Fact]
        public void RobotsTxtIsShownAndSaved()
        {
            HostRun host = Farm();
            const string page = "http://localhost/_layouts/Weltevik.Moss2007.RobotsTxtSolution/RobotsTxtModify.aspx";
            string shown = host.Run("get", page);
            // The textarea content begins after a newline, so \r is removed before matching.
            Assert.Contains(">\nUser-agent: *</textarea>", shown.Replace("\r", ""));
            // The file's stored modification time and author are shown in US short date and long
            // time form.
            Assert.Contains("<span id=\"lblLastModified\">1/2/2026 3:04:05 AM</span> by <span id=\"lblLastModifiedBy\">Jan</span>", shown);
            // The new text has an embedded \n. After saving, the author becomes System Account,
            // and farm.xml stores the text as Base64 of its UTF-8 bytes, which the last assert
            // rebuilds.
            string saved = host.Run("post", page, "tbContent=User-agent: *\nDisallow: /_layouts/", "btnSave=Save");
            Assert.Contains("Disallow: /_layouts/</textarea>", saved);
            Assert.Contains("by <span id=\"lblLastModifiedBy\">System Account</span>", saved);
            Assert.Contains(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("User-agent: *\nDisallow: /_layouts/")), File.ReadAllText(Path.Combine(host.Folder, "farm.xml")));
        }

        [Fact]
        public void ViewUsageListsWhereAContentTypeIsUsed()
        {
            HostRun host = Farm();
            // Asks for the usage of the Contract type. The expected rows are the /sub web and the
            // Documents list, whose own types derive from it, with the last cell False for the web
            // and True for the list.
            string response = host.Run("get", "http://localhost/_layouts/ContentTypeUsage/ViewUsage.aspx?ctype=0x010100A1");
            Assert.Contains("<tr><td><a href=\"/sub\">/sub</a></td><td>False</td></tr>", response);
            Assert.Contains("<tr><td><a href=\"/Shared Documents\">/Shared Documents</a></td><td>True</td></tr>", response);
        }

        [Fact]
        public void UploadSolutionAddsThenUpgradesThePackage()
        {
            HostRun host = Farm();
            const string page = "http://localhost/_admin/MSS/UploadSolutionPackagePage.aspx";
            // A file name of just @ with no path must produce the validation message instead of an
            // upload.
            Assert.Contains("Please select the solution file", host.Run("post", page, "TextFileName=@", "BtnOk=OK"));
            string package = Path.Combine(host.Folder, "weltevik.wsp");
            // The package is a real file passed as @path. A successful upload answers with a
            // script that sends the browser to operations.aspx.
            File.WriteAllText(package, "first");
            Assert.Contains("window.location.replace(\"http://localhost/_admin/operations.aspx\")", host.Run("post", page, "TextFileName=@" + package, "BtnOk=OK"));
            // Uploading the same file name again must replace the package: farm.xml keeps exactly
            // one Solution named weltevik.wsp, and its body is the Base64 of the second content.
            File.WriteAllText(package, "second");
            host.Run("post", page, "TextFileName=@" + package, "BtnOk=OK");
            string farm = File.ReadAllText(Path.Combine(host.Folder, "farm.xml"));
            Assert.Single(farm.Split(new[] { "<Solution " }, StringSplitOptions.None), s => s.Contains("Name=\"weltevik.wsp\""));
            Assert.Contains(">" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("second")) + "</Solution>", farm);
        }
    }

    // Part 014: the custom error page of a web, inherited by its sub-webs.
    public class CustomErrorPageTests
    {
        /// <summary>
        /// Path of the generic error page; the manage test posts it with a ?sub suffix to tell the
        /// sub-web's own setting apart from the inherited one.
        /// </summary>
        const string ErrorPage = "/_layouts/Weltevik.Moss2007.CustomErrorPageSolution/GenericCustomErrorPage.aspx";
        /// <summary>
        /// Manage page of the /sub web, so what is saved here applies to the sub-web only.
        /// </summary>
        const string Manage = "http://localhost/sub/_layouts/Weltevik.Moss2007.CustomErrorPageSolution/ManageCustomErrorPage.aspx";

        /// <summary>
        /// Writes sub/fail.aspx holding ThrowExceptionWebPart, so every request to that page fails;
        /// the folder is created on disk first.
        /// </summary>
        static HostRun FailingSubWeb()
        {
            HostRun host = LayoutsPageTests.Farm();
            Directory.CreateDirectory(host.Web("sub"));
            File.WriteAllText(host.Web("sub/fail.aspx"), "<%@ Page Language=\"C#\" %><%@ Register Assembly=\"Weltevik.Solutions\" Namespace=\"Weltevik.Moss2007.CustomErrorPageSolution\" TagPrefix=\"cep\" %>"
                + "<html><body><form runat=\"server\"><cep:ThrowExceptionWebPart runat=\"server\" /></form></body></html>");
            return host;
        }

        [Fact]
        public void ModuleSendsErrorsToTheInheritedErrorPage()
        {
            HostRun host = FailingSubWeb();
            // Activation adds the module to web.config. With no error page set, the stock
            // exception output naming the web part still shows.
            host.Run("stsadm", "-o", "activatefeature", "-name", "CustomErrorPage", "-url", "http://localhost/");
            Assert.Contains("<add name=\"CustomErrorPageModule\" type=\"Weltevik.Moss2007.CustomErrorPageSolution.CustomErrorPageModule, Weltevik.Solutions", File.ReadAllText(host.Web("web.config")));
            Assert.Contains("<h2 class=\"exceptionMessage\">ThrowExceptionWebPart</h2>", host.Run("get", "http://localhost/sub/fail.aspx"));

            // Setting the page on the root web is enough for /sub to inherit it: the response
            // becomes a 500 naming the sub-web.
            Assert.Contains("done", host.Run("stsadm", "-o", "setcustomerrorpage", "-url", "http://localhost/", "-errorpageurl", ErrorPage));
            string response = host.Run("get", "http://localhost/sub/fail.aspx");
            Assert.StartsWith("HTTP 500", response);
            Assert.Contains("An error has occured on SubWeb \"/sub\"", response);

            // Deactivation must take the module entry out of web.config, and the stock message
            // returns.
            host.Run("stsadm", "-o", "deactivatefeature", "-name", "CustomErrorPage", "-url", "http://localhost/");
            Assert.DoesNotContain("CustomErrorPageModule", File.ReadAllText(host.Web("web.config")));
            Assert.Contains("<h2 class=\"exceptionMessage\">ThrowExceptionWebPart</h2>", host.Run("get", "http://localhost/sub/fail.aspx"));
        }

        [Fact]
        public void ManagePageSetsDisablesAndInheritsTheErrorPageOfItsWeb()
        {
            HostRun host = FailingSubWeb();
            host.Run("stsadm", "-o", "activatefeature", "-name", "CustomErrorPage", "-url", "http://localhost/");
            host.Run("stsadm", "-o", "setcustomerrorpage", "-url", "http://localhost/", "-errorpageurl", ErrorPage);
            // A sub-web without its own setting shows Inherit selected.
            Assert.Contains("value=\"Inherit\" checked=\"checked\"", host.Run("get", Manage));

            // Disabled on /sub overrides the inherited page and brings back the stock exception
            // output.
            host.Run("post", Manage, "rblOptions=Disabled", "btnSave=Save");
            Assert.Contains("<h2 class=\"exceptionMessage\">ThrowExceptionWebPart</h2>", host.Run("get", "http://localhost/sub/fail.aspx"));

            // The arguments are split by + into two sets of fields. The first raises a postback
            // from the Enabled radio button; the second fills in ErrorPage?sub and saves.
            string enabled = host.Run("post", Manage, "rblOptions=Enabled", "__EVENTTARGET=rblOptions$1", "+", "rblOptions=Enabled", "tbErrorPageUrl=" + ErrorPage + "?sub", "btnSave=Save");
            Assert.Contains("value=\"" + ErrorPage + "?sub\"", enabled);
            Assert.Contains("An error has occured on SubWeb \"/sub\"", host.Run("get", "http://localhost/sub/fail.aspx"));

            // Going back to Inherit must remove the sub-web's own URL from farm.xml, after which
            // the root's page applies again.
            host.Run("post", Manage, "rblOptions=Inherit", "btnSave=Save");
            Assert.DoesNotContain("?sub", File.ReadAllText(Path.Combine(host.Folder, "farm.xml")));
            Assert.Contains("An error has occured on SubWeb \"/sub\"", host.Run("get", "http://localhost/sub/fail.aspx"));
        }

        [Fact]
        public void SetCustomErrorPageWithoutTheUrlGivesTheHelp()
        {
            HostRun host = LayoutsPageTests.Farm();
            // Without -errorpageurl the command prints its usage; without -url it reports the
            // missing parameter.
            Assert.Contains("-url <url of web modify (rootweb or subweb)> -errorpageurl <url of the error page>", host.Run("stsadm", "-o", "setcustomerrorpage", "-url", "http://localhost/sub"));
            Assert.Contains("The 'url' parameter was not specified.", host.Run("stsadm", "-o", "setcustomerrorpage", "-errorpageurl", ErrorPage));
        }
    }
}
