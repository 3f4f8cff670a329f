/*
 * Tests the timer job server selector in three ways. A feature installs a control adapter for the
 * Edit Timer Job page through a timer job; that page sets the server a job runs on; an stsadm
 * command sets the same value. Each test builds a farm with two servers and one job definition. It
 * then reads the job's serialized line from farm.xml to see whether a Server attribute was
 * written.
 */
using System;
using System.IO;
using Xunit;

namespace Solutions.Tests
{
    // Part 022: choose the server a timer job runs on, from the Edit Timer Job page or stsadm.
    public class TimerJobServerSelectorTests
    {
        /// <summary>
        /// The fixed ids let assertions find the job and the servers in page markup and in the farm
        /// text.
        /// </summary>
        const string Job = "55555555-0000-0000-0000-000000000005";
        const string Wfe = "11111111-0000-0000-0000-000000000001", App = "11111111-0000-0000-0000-000000000002";
        const string EditPage = "http://localhost/_admin/JobEdit.aspx?JobId=" + Job;

        static HostRun Farm()
        {
            return new HostRun("<Server Id='" + Wfe + "' Name='WFE1' /><Server Id='" + App + "' Name='APP1' />"
                + "<WebApplication Id='" + Guid.NewGuid() + "' Name='SharePoint - 80' Url='http://localhost/'><IisSettings Zone='Default' Path='web' />"
                + "<JobDefinition Type='Microsoft.SharePoint.Administration.SPJobDefinition, Microsoft.SharePoint' Id='" + Job + "' Name='Nightly import' Title='Nightly import' />"
                + "<Site Id='" + Guid.NewGuid() + "' Url='/'><Web Id='" + Guid.NewGuid() + "' Url='/' /></Site></WebApplication>");
        }

        static string JobLine(HostRun host)
        {
            // Relies on the job's element being written on one line of farm.xml; returns null when
            // no line names the job.
            foreach (string line in File.ReadAllLines(Path.Combine(host.Folder, "farm.xml")))
                if (line.Contains("Nightly import")) return line;
            return null;
        }

        [Fact]
        public void FeatureAndItsJobInstallAndRemoveTheAdapter()
        {
            HostRun host = Farm();
            string assembly = host.Web("bin/Microsoft.SharePoint.ApplicationPages.Administration.dll");
            string browser = host.Web("App_Browsers/WebPartZonWeltevik.Moss2007.JobEditControlAdaptereAdapter.browser");
            // Activation itself only sets full trust and the Installing flag; the assembly copy
            // and the .browser file appear only after the timer runs the adapter job.
            host.Run("stsadm", "-o", "activatefeature", "-name", "TimerJobServerSelectorFeature", "-url", "http://localhost/");
            Assert.Contains("<trust level=\"Full\" />", File.ReadAllText(host.Web("web.config")));
            Assert.Contains("Name=\"Installing\" Type=\"System.Boolean\" Value=\"True\"", File.ReadAllText(Path.Combine(host.Folder, "farm.xml")));
            Assert.Contains("Running JobEditControlAdapterJob", host.Run("timer"));
            Assert.True(File.Exists(assembly));
            Assert.Contains("JobEditPage, Microsoft.SharePoint.ApplicationPages.Administration\" adapterType=\"Weltevik.Moss2007.TimerJobServerSelectorSolution.JobEditControlAdapter, Weltevik.Solutions", File.ReadAllText(browser));

            // Deactivation sets the flag to False instead of deleting it, and the files go away on
            // the next timer run rather than at deactivation.
            host.Run("stsadm", "-o", "deactivatefeature", "-name", "TimerJobServerSelectorFeature", "-url", "http://localhost/");
            Assert.DoesNotContain("level=\"Full\"", File.ReadAllText(host.Web("web.config")));
            Assert.Contains("Name=\"Installing\" Type=\"System.Boolean\" Value=\"False\"", File.ReadAllText(Path.Combine(host.Folder, "farm.xml")));
            host.Run("timer");
            Assert.False(File.Exists(assembly));
            Assert.False(File.Exists(browser));
        }

        [Fact]
        public void EditTimerJobPageSetsAndClearsTheServer()
        {
            HostRun host = Farm();
            host.Run("stsadm", "-o", "activatefeature", "-name", "TimerJobServerSelectorFeature", "-url", "http://localhost/");
            host.Run("timer");
            string page = host.Run("get", EditPage);
            Assert.Contains("<span id=\"LabelLastRunTime\">Never</span><input id=\"ctl03_cbServerSelected\" type=\"checkbox\" name=\"ctl03$cbServerSelected\" />", page);
            Assert.Contains("<option value=\"" + App + "\">APP1</option>", page);
            Assert.Contains("name=\"BtnDeleteJob\"", page);

            // Posting BtnEditJob with the box checked stores the chosen server on the job; the
            // reloaded page shows the box checked and that server selected.
            host.Run("post", EditPage, "__EVENTTARGET=BtnEditJob", "ctl03$cbServerSelected=on", "ctl03$selector=" + App);
            Assert.Contains("Server=\"" + App + "\"", JobLine(host));
            page = host.Run("get", EditPage);
            Assert.Contains("checked=\"checked\"", page);
            Assert.Contains("<option value=\"" + App + "\" selected=\"selected\">APP1</option>", page);

            // An unchecked checkbox is not posted, so this post clears the Server attribute even
            // though a server is still selected.
            host.Run("post", EditPage, "__EVENTTARGET=BtnEditJob", "ctl03$selector=" + App);
            Assert.DoesNotContain("Server=", JobLine(host));
        }

        [Fact]
        public void StsadmJobServerSetsTheServerOrSaysWhatIsWrong()
        {
            HostRun host = Farm();
            // The server name is matched regardless of case and is reported by its stored name.
            Assert.Contains("Setting Job 'Nightly import' to run on Server 'WFE1'", host.Run("stsadm", "-o", "jobserver", "-url", "http://localhost/", "-job", Job, "-server", "wfe1"));
            Assert.Contains("Server=\"" + Wfe + "\"", JobLine(host));
            // An unknown job name lists the jobs that do exist, with their ids; leaving out
            // -server prints the usage text.
            Assert.Contains("Nightly import\t(" + Job + ")", host.Run("stsadm", "-o", "jobserver", "-url", "http://localhost/", "-job", "Weekly", "-server", "WFE1"));
            Assert.Contains("-url <url of webapp> -job <job guid|name> -server [server name]", host.Run("stsadm", "-o", "jobserver", "-url", "http://localhost/", "-job", "Weekly"));
        }
    }
}
