/*
 * Opens the site collection named by the single command-line URL, then walks every web in it with
 * elevated privileges and prepares the Pages library of each publishing web for scheduled
 * publishing and retirement. Each such library gets moderation and minor versions turned on. Two
 * event receivers bound to ScheduledItemEventReceiver are added unless a receiver of that class is
 * already present. The StartDate and ExpiryDate fields are made visible. Running it again adds no
 * duplicate receivers but re-applies the library and field settings.
 */
using System;
using Microsoft.SharePoint.Publishing.Internal;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Administration;
using System.Reflection;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Publishing.Fields;

namespace EnableItemSchedulingOnSite
{
    class Program
    {
        static void Main(string[] args)
        {
            // Anything other than exactly one argument prints the usage line and exits before any
            // site is opened.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: Program.exe <http://localhost>");
                return;
            }

            Console.WriteLine("http://blog.example/2009/05/18/enable-item-scheduling-by-code/");

            using (SPSite site = new SPSite(args[0]))
            {
                Console.WriteLine("Site Url: " + site.ServerRelativeUrl);

                SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    // The site is reopened by ID inside the delegate so that this object runs
                    // under the elevated identity, while the outer site keeps the caller's
                    // context.
                    using (SPSite elevatedSite = new SPSite(site.ID))
                    foreach (SPWeb web in elevatedSite.AllWebs)
                    {
                        // Webs that are not publishing webs are skipped but still disposed at the
                        // end of the loop body.
                        if (PublishingWeb.IsPublishingWeb(web))
                        {
                            Console.WriteLine(web.ServerRelativeUrl);

                            // Get pages library
                            PublishingWeb publishingWeb = PublishingWeb.GetPublishingWeb(web);
                            SPList pageslist = publishingWeb.PagesList;

                            // Turn on moderation, needed, because Item Scheduling requires publishing.                            
                            pageslist.EnableModeration = true;

                            // Minor version checkin, to make sure the correct version is published.
                            pageslist.EnableMinorVersions = true;

                            // Update Pages Library settings
                            pageslist.Update();

                            // Get types to assign event receivers
                            Type schedulerType = typeof(ScheduledItemEventReceiver);
                            // The assembly's full name and the type's full name are stored in each
                            // receiver definition so the handler class can be found when the event
                            // fires.
                            string assembly = schedulerType.Assembly.FullName;
                            string clazz = schedulerType.FullName;

                            SPEventReceiverDefinitionCollection erdc = pageslist.EventReceivers;

                            // Registered by an earlier run?
                            bool registered = false;
                            // The duplicate check compares only the class name, so one existing
                            // receiver of this class, of any event type, prevents both receivers
                            // from being added.
                            foreach (SPEventReceiverDefinition definition in erdc)
                                if (definition.Class == clazz) registered = true;

                            if (!registered)
                            {
                                // Requried for scheduled item publishing                            
                                SPEventReceiverDefinition addedEventReceiverDefinition = erdc.Add();
                                addedEventReceiverDefinition.Name = "Item Updating Event Handler For Scheduling";
                                addedEventReceiverDefinition.Type = SPEventReceiverType.ItemUpdating;
                                addedEventReceiverDefinition.Assembly = assembly;
                                addedEventReceiverDefinition.Class = clazz;

                                // Update
                                addedEventReceiverDefinition.Update();                            

                                // Required for scheduled item retirement
                                SPEventReceiverDefinition aer2 = erdc.Add();
                                aer2.Name = "Item Added Event Handler For Scheduling";
                                aer2.Type = SPEventReceiverType.ItemAdded;
                                aer2.Assembly = assembly;
                                aer2.Class = clazz;

                                // Update
                                aer2.Update();
                            }

                            // Get StartDate field
                            Guid startDate = FieldId.StartDate;
                            // Get ExpiryDate field
                            Guid expiryDate = FieldId.ExpiryDate;

                            // Update StartDate
                            SPField start = pageslist.Fields[startDate];
                            // The field is looked up on the Pages list by its Guid, so that field
                            // must already exist on the list.
                            start.Hidden = false;
                            start.Update();

                            // Update ExpiryDate
                            SPField expiry = pageslist.Fields[expiryDate];
                            expiry.Hidden = false;
                            expiry.Update();
                        }
                        // Every web produced by AllWebs is disposed here after its work is done,
                        // whether or not it was a publishing web.
                        web.Dispose();
                    }
                });
            }

            // Printed only after the using block has disposed the outer site.
            Console.WriteLine("Finished");
        }
    }
}
