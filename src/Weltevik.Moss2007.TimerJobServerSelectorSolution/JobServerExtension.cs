/*
 * Adds an stsadm command, jobserver, that pins a timer job of a web application to one farm
 * server. Run checks the command name and that exactly three parameters were given. SetJobServer
 * then opens the site at url, finds the job by id or else by name, and finds the server by name.
 * It writes that server into the job's non-public m_Server field through reflection and calls
 * Update. Results come back as 0 or -1, with a message in output. A server name that matches no
 * farm server writes null, which clears the binding.
 */
using System;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Backup;

using Microsoft.SharePoint.StsAdmin;

namespace Weltevik.Moss2007.TimerJobServerSelectorSolution
{
    public class JobServerExtension : ISPStsadmCommand
    {
        private const int ERROR = -1;
        private const int SUCCESS = 0;

        #region ISPStsadmCommand Members

        /// <summary>
        /// Returned for stsadm help and also as the output whenever the parameter count is wrong.
        /// </summary>
        public string GetHelpMessage(string command)
        {
            return "-url <url of webapp> -job <job guid|name> -server [server name]";
        }

        public int Run(string command, System.Collections.Specialized.StringDictionary keyValues, out string output)
        {
            command = command.ToLowerInvariant();
            // Only jobserver is handled; any other command name throws InvalidOperationException.
            switch (command)
            {
                case "jobserver":
                    // Exactly the keys url, job and server are expected; an extra or missing key
                    // returns the help text with -1. Three keys with a wrong name pass this check
                    // but throw in SetJobServer.
                    if (keyValues.Count != 3)
                    {
                        output = GetHelpMessage(command);
                        return ERROR;
                    }
                    return SetJobServer(keyValues, out output);
                default:
                    throw new System.InvalidOperationException();
            }
        }

        private int SetJobServer(System.Collections.Specialized.StringDictionary keyValues, out string output)
        {
            output = "Something went wrong!";

            // These checks sit outside the try block, so a missing parameter escapes as an
            // exception instead of becoming an error code.
            if (!keyValues.ContainsKey("url"))
            {
                throw new System.InvalidOperationException("The 'url' parameter was not specified.");
            }
            string url = keyValues["url"];

            if (!keyValues.ContainsKey("job"))
            {
                throw new System.InvalidOperationException("The 'job' parameter was not specified.");
            }
            string jobName = keyValues["job"];

            if (!keyValues.ContainsKey("server"))
            {
                throw new System.InvalidOperationException("The 'server' parameter was not specified.");
            }
            string serverName = keyValues["server"];

            try
            {
                using (SPSite site = new SPSite(url))
                {
                    SPJobDefinition job = null;

                    try
                    {
                        // The job text is tried first as a Guid. Non-Guid text raises
                        // FormatException, and a Guid with no matching job throws explicitly; both
                        // drop into the name search below.
                        Guid jobGuid = new Guid(jobName);
                        job = site.WebApplication.JobDefinitions[jobGuid];
                        if (job == null)
                            throw new Exception();
                    }
                    catch
                    {
                        try
                        {
                            // Names are compared case-insensitively and the loop does not stop
                            // early, so when several jobs share a name, the last one enumerated
                            // wins.
                            foreach (SPJobDefinition jd in site.WebApplication.JobDefinitions)
                            {
                                if (jd.Name.Equals(jobName, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    job = jd;
                                }
                            }
                            if (job == null)
                                throw new Exception();
                        }
                        catch
                        {
                            // When neither lookup succeeds, the output lists every job of the web
                            // application as "name<TAB>(id)" lines, so the caller can retry with a
                            // valid value.
                            System.Text.StringBuilder jobs = new System.Text.StringBuilder();

                            foreach (SPJobDefinition jd in site.WebApplication.JobDefinitions)
                            {
                                jobs.AppendFormat("{0}\t({1})\r\n", jd.Name, jd.Id);
                            }

                            output = string.Format("Unable to find job with guid or name '{0}' for WebApplication '{1}'. The following Jobs are registered for this WebApplication:'\r\n{2}", jobName, site.WebApplication.Name, jobs.ToString());
                            return ERROR;
                        }
                    }

                    if (job != null)
                    {
                        SPServer server = null;
                        // If no server matches, server stays null. The message then shows
                        // "Undefined", and null is written, which clears any server binding.
                        foreach (SPServer s in SPFarm.Local.Servers)
                        {
                            if (s.Name.Equals(serverName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                server = s;
                            }
                        }
                        
                        output = string.Format("Setting Job '{0}' to run on Server '{1}'", job.Name, server==null?"Undefined":server.Name);

                        // m_Server has no public setter, so it is located by name with non-public
                        // instance binding. If the field is absent, the exception is caught below
                        // and reported in output.
                        System.Reflection.FieldInfo fi= typeof(SPJobDefinition).GetField("m_Server", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        if(fi==null)
                            throw new Exception("m_Server field not found");
                        fi.SetValue(job, server);
                        // Update persists the changed server to the configuration database.
                        job.Update();
                        return SUCCESS;
                    }
                }
                return ERROR;
            }
            catch (Exception ex)
            {
                // Any failure after the parameter checks, including an unreachable url, is
                // reported through output with -1.
                output = ex.Message;
                return ERROR;
            }
        }

        #endregion
    }
}
