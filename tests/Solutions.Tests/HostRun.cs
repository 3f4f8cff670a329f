using System;
using System.Diagnostics;
using System.IO;

namespace Solutions.Tests
{
    // Runs the host example on a farm made for one test, as a person would from the shell.
    public class HostRun
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "weltevik-" + Guid.NewGuid().ToString("N"));

        public HostRun(string webApplications)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "web"));
            File.WriteAllText(Path.Combine(Folder, "farm.xml"), "<Farm>" + webApplications + "</Farm>");
        }

        /// <summary>A web application at http://localhost/ (also http://www.weltevik.example/) with a root site collection.</summary>
        public HostRun() : this("<WebApplication Id='" + Guid.NewGuid() + "' Name='SharePoint - 80' Url='http://localhost/'>"
            + "<AlternateUrl Url='http://www.weltevik.example/' Zone='Internet' /><IisSettings Zone='Default' Path='web' />"
            + "<Site Id='" + Guid.NewGuid() + "' Url='/'><Web Id='" + Guid.NewGuid() + "' Url='/' Title='Weltevik' /></Site></WebApplication>") { }

        public string Web(string file) { return Path.Combine(Folder, "web", file); }

        public string Run(params string[] args)
        {
            string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Host.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + host + "\" \"" + Path.Combine(Folder, "farm.xml") + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
