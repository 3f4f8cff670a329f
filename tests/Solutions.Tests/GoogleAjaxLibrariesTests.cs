/*
 * Serves a page with the Google loader controls through the host and checks the script tags they
 * write, over both plain and secure requests.
 */
using System;
using System.IO;
using Xunit;

namespace Solutions.Tests
{
    // Part 010: the loader controls on a page served by the host.
    public class GoogleAjaxLibrariesTests
    {
        /// <summary>
        /// The API loader gets both a plain and an SSL script URL, and the library loader asks for
        /// jQuery 1.3 uncompressed.
        /// </summary>
        const string Page = @"<%@ Page Language=""C#"" %>
<%@ Register Assembly=""Weltevik.Solutions"" Namespace=""GoogleAJAXLibrariesAPI"" TagPrefix=""g"" %>
<html><body>
<g:GoogleAjaxApiLoader runat=""server"" ScriptUrl=""http://www.google.com/jsapi"" SslScriptUrl=""https://www.google.com/jsapi"" />
<g:ScriptLoader runat=""server"" Name=""jquery"" Version=""1.3"" Uncompressed=""true"" />
</body></html>";

        [Fact]
        public void PageLoadsTheApiAndTheLibrary()
        {
            HostRun host = new HostRun();
            File.WriteAllText(host.Web("google.aspx"), Page);
            string response = host.Run("get", "http://localhost/google.aspx");
            Assert.Contains("<script type=\"text/javascript\" src=\"http://www.google.com/jsapi\"></script>", response);
            Assert.Contains("google.load(\"jquery\", \"1.3\",{uncompressed:true} );", response);
        }

        [Fact]
        public void SecureRequestLoadsTheSslScript()
        {
            // The web application's URL is https, so the request arrives secure and the loader
            // writes the SSL script URL instead of the plain one.
            HostRun host = new HostRun("<WebApplication Id='" + Guid.NewGuid() + "' Url='https://localhost/'><IisSettings Zone='Default' Path='web' /></WebApplication>");
            File.WriteAllText(host.Web("google.aspx"), Page);
            Assert.Contains("src=\"https://www.google.com/jsapi\"", host.Run("get", "https://localhost/google.aspx"));
        }
    }
}
