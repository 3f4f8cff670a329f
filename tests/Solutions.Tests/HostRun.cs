/*
 * Gives each test its own farm.xml in a new temporary folder and runs Host.exe under mono against
 * it, either as one process per request or as a long-running server on a port. Tests write pages
 * into the web folder, call Run or Serve, and then read or edit the same farm.xml through Farm and
 * Change, so every run sees what earlier runs saved.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace Solutions.Tests
{
    // Runs the host example on a farm made for one test, as a person would from the shell.
    public class HostRun
    {
        /// <summary>
        /// A new GUID for each instance keeps the farms of different tests apart.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "weltevik-" + Guid.NewGuid().ToString("N"));

        public HostRun(string webApplications)
        {
            // Web() puts pages in this folder, matching the Path='web' used by the IisSettings in
            // the farm XML passed in.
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
            using (Process process = Process.Start(Start(args)))
            {
                // Reading all output before waiting keeps the child from blocking on a full pipe.
                // Only standard output is captured.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        ProcessStartInfo Start(string[] args)
        {
            string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Host.exe");
            // The farm file comes first, then each argument wrapped in double quotes.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + host + "\" \"" + Path.Combine(Folder, "farm.xml") + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            return start;
        }

        /// <summary>A free port on 127.0.0.1.</summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The host's serve command on the port, until disposed.</summary>
        public IDisposable Serve(int port)
        {
            Process process = Process.Start(Start(new[] { "serve", port.ToString() }));
            // Serve returns only after the host has written its first line of output.
            process.StandardOutput.ReadLine();
            return new Server(process);
        }

        class Server : IDisposable
        {
            readonly Process process;
            public Server(Process process) { this.process = process; }
            public void Dispose() { process.Kill(); process.WaitForExit(); }
        }

        /// <summary>
        /// Read from disk on each access, so it reflects the latest run.
        /// </summary>
        public string Farm { get { return File.ReadAllText(Path.Combine(Folder, "farm.xml")); } }

        /// <summary>Changes the content file, as SharePoint's own screens would change the content.</summary>
        public void Change(Action<XElement> change)
        {
            // Load, change and save all go to the same file, which the next Run reads.
            XElement farm = XElement.Load(Path.Combine(Folder, "farm.xml"));
            change(farm);
            farm.Save(Path.Combine(Folder, "farm.xml"));
        }
    }
}
