/*
 * Implements an stsadm command, createlistfromtemplate, that opens the web at a given URL, finds a
 * custom list template by its .stp name and creates a list from it. Run routes the command name to
 * CreateList, which checks the required url and stp keys, then searches the custom list templates
 * the site collection returns for that web. Optional title and description keys override the
 * template's own name and description. Success returns 0 with a message naming the new list;
 * missing keys, no matching template or any exception return -1 with the reason in output.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using Microsoft.SharePoint.StsAdmin;
using System.Collections.Specialized;
using Microsoft.SharePoint;

namespace Weltevik.Moss2007.StsadmExtensionsSolution
{
    public class CreateListFromTemplateExtension : ISPStsadmCommand
    {
        /// <summary>
        /// Ignores the command argument, so the same usage text can serve the missing-parameter
        /// messages, which pass an empty string.
        /// </summary>
        public string GetHelpMessage(string command)
        {
            return "-url <url of web to create list> -stp <name of the list including .stp> " +
                "[-title \"<title of the created list>\"] [-description \"<description of the created list>\"]";
        }

        public int Run(string command, StringDictionary keyValues, out string output)
        {
            // Lowercasing makes the match below case-insensitive, so CreateListFromTemplate and
            // CREATELISTFROMTEMPLATE both reach CreateList; any other name throws.
            command = command.ToLowerInvariant();

            switch (command)
            {
                case "createlistfromtemplate":
                    return CreateList(keyValues, out output);
                default:
                    throw new InvalidOperationException();
            }
        }

        private int CreateList(StringDictionary keyValues, out string output)
        {
            output = "Something went wrong!";

            if (!keyValues.ContainsKey("url"))
            {
                output = GetHelpMessage("") + "\r\nThe 'url' parameter was not specified.";
                return -1;
            }

            string url = keyValues["url"];

            if (!keyValues.ContainsKey("stp"))
            {
                output = GetHelpMessage("") + "\r\nThe 'stp' parameter was not specified.";

                return -1;
            }

            string stpname = keyValues["stp"];

            try
            {
                using (SPSite spSite = new SPSite(url))
                {
                    using (SPWeb spWeb = spSite.OpenWeb())
                    {
                        foreach (SPListTemplate listtemplate in spSite.GetCustomListTemplates(spWeb))
                        {
                            // The first template whose InternalName matches, ignoring case, is
                            // used; for example -stp Tasks.STP matches an internal name of
                            // tasks.stp.
                            if (listtemplate.InternalName.Equals(stpname, StringComparison.InvariantCultureIgnoreCase))
                            {
                                string listname = listtemplate.Name;
                                string title = listtemplate.Name;
                                string description = listtemplate.Description;

                                if (keyValues.ContainsKey("title"))
                                {
                                    title = keyValues["title"];
                                }

                                if (keyValues.ContainsKey("description"))
                                {
                                    description = keyValues["description"];
                                }

                                Guid listGuid = spWeb.Lists.Add(title, description, listtemplate);

                                // Reading the list back by the Guid that Add returned lets the
                                // message report the title from the created list rather than the
                                // requested one.
                                SPList list = spWeb.Lists[listGuid];

                                output = string.Format("List succesfully created with the name '{0}'\r\n", list.Title);

                                return 0;
                            }
                        }

                        output = string.Format("Error! Listtemplate with name \"{0}\" not found", stpname);

                        return -1;
                    }
                }
            }
            catch (Exception e)
            {
                // Failures from opening the site, reading templates or adding the list end up here
                // and are reported as -1 with the exception message.
                output = e.Message;
            }

            return -1;
        }
    }
}
