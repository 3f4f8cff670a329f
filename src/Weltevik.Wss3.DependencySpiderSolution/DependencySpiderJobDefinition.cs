/*
 * Runs as a SharePoint timer job over one web application, building a dependency graph of
 * resources and links for each enabled site collection. Execute walks the site collections and
 * calls ProcessSite, which runs an indexer and then a spider over one shared DependencyMap. Both
 * are handed AddOrGetResource and AddDependency as callbacks, so rows are deduplicated here. Run
 * statistics are saved, and the graph is optionally stored as XML. ReportErrors then reconciles a
 * report list with the map's broken resources. Three root-web properties steer each site:
 * DependencySpider.Enabled, DependencySpider.StoreMap and DependencySpider.Report.
 */
using System;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace Weltevik.Wss3.DependencySpiderSolution
{
    public class DependencySpiderJobDefinition : SPJobDefinition
    {
        /// <summary>
        /// Passed as the job definition name to the base constructor when the job is created for a
        /// web application.
        /// </summary>
        public static string JobName = "DependencySpiderJob";
        public static Guid JobId = new Guid("{917F164A-7919-48FF-B473-35FBCF042123}");

        /// <summary>
        /// Internal names of the report list columns. The view queries in CreateReportList spell
        /// ErrorUrlText, SourceUrlText, ErrorFileType and Ignore out literally, so renaming one of
        /// these constants also means editing those CAML strings.
        /// </summary>
        const string FIELDNAME_SOURCEURL = "SourceUrl";
        const string FIELDNAME_SOURCEURLTEXT = "SourceUrlText";

        const string FIELDNAME_ERRORURL = "ErrorUrl";
        const string FIELDNAME_ERRORURLTEXT = "ErrorUrlText";
        const string FIELDNAME_ERRORFILETYPE = "ErrorFileType";

        const string FIELDNAME_SOURCETITLE = "SourceTitle";
        const string FIELDNAME_SITEID = "SiteID";
        /// <summary>
        /// Result is not an added column. CreateReportList gives the built-in Title field this
        /// display title, and ReportErrors writes to it through that name.
        /// </summary>
        const string FIELDNAME_RESULT = "Result";

        const string FIELDNAME_IGNORE = "Ignore";

        private void Init()
        {
            this.Title = "Dependency spider Checker";
            this.Id = JobId;
            this.Name = JobName;
        }

        /// <summary>
        /// Parameterless constructor used by SharePoint when it loads the persisted job definition;
        /// its state is restored from storage rather than set here.
        /// </summary>
        public DependencySpiderJobDefinition()
        {
        }

        /// <summary>
        /// Registers under JobName with no specific server and SPJobLockType.Job, so only one
        /// server in the farm runs a given execution of the job.
        /// </summary>
        public DependencySpiderJobDefinition(SPWebApplication webApp)
            : base(JobName, webApp, null, SPJobLockType.Job)
        {
            this.Title = "Dependency spider Checker";
        }

        private bool AllowIndexing(string url)
        {
            return false;
        }

        /// <summary>
        /// Finds the single resource row for a URL or creates it. The match count picks the case: 0
        /// adds and returns a new row, 1 returns the existing row, and more than one throws.
        /// </summary>
        private DependencyMap.ResourceRow AddOrGetResource(DependencyMap dependencymap, string url)
        {
            DependencyMap.ResourceRow resource;

            // The URL is decoded before lookup and stored decoded, so the encoded and plain forms
            // of the same address resolve to one row.
            url = System.Web.HttpUtility.UrlDecode(url);

            // Single quotes are doubled because the value sits inside a DataTable.Select string
            // literal, for example it's.aspx becomes the filter Url='it''s.aspx'.
            string escapedurl = url.Replace("'", "''");
            string query = string.Format("Url='{0}'", escapedurl);
            DependencyMap.ResourceRow[] resources = (DependencyMap.ResourceRow[])dependencymap.Resource.Select(query);
            switch (resources.Length)
            {
                case 0:
                    //add
                    resource = dependencymap.Resource.NewResourceRow();
                    resource.Url = url;
                    dependencymap.Resource.AddResourceRow(resource);
                    return resource;
                case 1:
                    //edit
                    return resources[0];
                default:
                    throw new Exception("Multiple resources match the Url.");
            }
        }

        /// <summary>
        /// Records a link from source to target at most once. FindBySourceLink looks the pair up by
        /// the two resource ids, and an existing row is returned untouched, so the type and text of
        /// the first recorded link win over later ones for the same pair.
        /// </summary>
        private DependencyMap.DependencyRow AddDependency(DependencyMap dependencymap, DependencyMap.ResourceRow source, DependencyMap.ResourceRow link, LinkType linktype, string linktext)
        {
            DependencyMap.DependencyRow currentrow = dependencymap.Dependency.FindBySourceLink(source.Id, link.Id);
            if (currentrow == null)
            {
                currentrow = dependencymap.Dependency.NewDependencyRow();
                currentrow.Source = source.Id;
                currentrow.Link = link.Id;
                // Stored as the enum name. The report views compare this text with Hyperlink and
                // Image, so those names must stay in step with LinkType.
                currentrow.Type = linktype.ToString();
                currentrow.Text = linktext;

                dependencymap.Dependency.AddDependencyRow(currentrow);
            }
            else
            {
                //exists, do nothing
            }

            return currentrow;
        }

        public enum ResourceType
        {
            SharepointFile,
            Code301,
            Code302,
            Code401,
            Image,
            Stylesheet,
            Javascript,
            Page
        }

        /// <summary>
        /// Creates the DependencyReport generic list on the reporting web, with its columns and
        /// five views.
        /// </summary>
        private Microsoft.SharePoint.SPList CreateReportList(Microsoft.SharePoint.SPWeb reportweb)
        {
            //Create the list
            System.Diagnostics.Trace.WriteLine(string.Format("Creating the ReportList at \"{0}\"", reportweb.ServerRelativeUrl));
            // The description is empty; the returned id is used to fetch the new list object.
            Guid newlistid = reportweb.Lists.Add("DependencyReport", string.Empty, Microsoft.SharePoint.SPListTemplateType.GenericList);
            Microsoft.SharePoint.SPList reportlist = reportweb.Lists[newlistid];
            // The change to the title is only saved by the Update call that follows.
            reportlist.Fields[Microsoft.SharePoint.Publishing.FieldId.Title].Title = FIELDNAME_RESULT;
            reportlist.Fields[Microsoft.SharePoint.Publishing.FieldId.Title].Update();

            // The two URL columns hold the links shown to users, and their Text twins hold the
            // same URL as plain text, which the GroupBy clauses and the duplicate lookup in
            // ReportErrors filter on. All are required except Ignore, which the code never sets.
            reportlist.Fields.Add(FIELDNAME_ERRORURL, Microsoft.SharePoint.SPFieldType.URL, true);
            reportlist.Fields.Add(FIELDNAME_ERRORURLTEXT, Microsoft.SharePoint.SPFieldType.Text, true);
            reportlist.Fields.Add(FIELDNAME_SOURCEURL, Microsoft.SharePoint.SPFieldType.URL, true);
            reportlist.Fields.Add(FIELDNAME_SOURCEURLTEXT, Microsoft.SharePoint.SPFieldType.Text, true);
            reportlist.Fields.Add(FIELDNAME_ERRORFILETYPE, Microsoft.SharePoint.SPFieldType.Text, true);
            reportlist.Fields.Add(FIELDNAME_SOURCETITLE, Microsoft.SharePoint.SPFieldType.Text, true);
            reportlist.Fields.Add(FIELDNAME_SITEID, Microsoft.SharePoint.SPFieldType.Text, true);
            reportlist.Fields.Add(FIELDNAME_IGNORE, Microsoft.SharePoint.SPFieldType.Boolean, false);

            System.Diagnostics.Trace.WriteLine("Adding views to ReportingList");
            System.Collections.Specialized.StringCollection brokenlinksfields = new System.Collections.Specialized.StringCollection();
            brokenlinksfields.AddRange(new string[] { FIELDNAME_SOURCEURL, FIELDNAME_ERRORURL, FIELDNAME_SOURCETITLE, FIELDNAME_ERRORFILETYPE, FIELDNAME_RESULT, "Edit" });
            // Every view shows the same six columns and is capped at 99999 rows without paging.
            // Broken links groups by the failing URL and hides ignored rows; this view and the
            // next are added with the make-default flag set.
            Microsoft.SharePoint.SPView brokenlinkview = reportlist.Views.Add("Broken links", brokenlinksfields, "<GroupBy Collapse=\"TRUE\" GroupLimit=\"1000\"><FieldRef Name=\"ErrorUrlText\" /></GroupBy><Where><Neq><FieldRef Name=\"Ignore\" /><Value Type=\"Boolean\">1</Value></Neq></Where>", 99999, false, true, Microsoft.SharePoint.SPViewCollection.SPViewType.Html, false);

            System.Collections.Specialized.StringCollection pageswithbrokenlinksfields = new System.Collections.Specialized.StringCollection();
            pageswithbrokenlinksfields.AddRange(new string[] { FIELDNAME_SOURCEURL, FIELDNAME_ERRORURL, FIELDNAME_SOURCETITLE, FIELDNAME_ERRORFILETYPE, FIELDNAME_RESULT, "Edit" });
            // Same filter, but grouped by the page that contains the broken link.
            Microsoft.SharePoint.SPView pageswithbrokenlinksview = reportlist.Views.Add("Pages with broken links", pageswithbrokenlinksfields, "<GroupBy Collapse=\"TRUE\" GroupLimit=\"1000\"><FieldRef Name=\"SourceUrlText\" /></GroupBy><Where><Neq><FieldRef Name=\"Ignore\" /><Value Type=\"Boolean\">1</Value></Neq></Where>", 99999, false, true, Microsoft.SharePoint.SPViewCollection.SPViewType.Html, false);

            System.Collections.Specialized.StringCollection errorresourcesfields = new System.Collections.Specialized.StringCollection();
            errorresourcesfields.AddRange(new string[] { FIELDNAME_SOURCEURL, FIELDNAME_ERRORURL, FIELDNAME_SOURCETITLE, FIELDNAME_ERRORFILETYPE, FIELDNAME_RESULT, "Edit" });
            // Keeps only failures whose link type is neither Hyperlink nor Image, grouped by
            // failing URL.
            Microsoft.SharePoint.SPView errorresourcesview = reportlist.Views.Add("Error resources", errorresourcesfields, "<GroupBy Collapse=\"TRUE\" GroupLimit=\"1000\"><FieldRef Name=\"ErrorUrlText\" /></GroupBy><Where><And><And><Neq><FieldRef Name=\"Ignore\" /><Value Type=\"Boolean\">1</Value></Neq><Neq><FieldRef Name=\"ErrorFileType\" /><Value Type=\"Text\">Hyperlink</Value></Neq></And><Neq><FieldRef Name=\"ErrorFileType\" /><Value Type=\"Text\">Image</Value></Neq></And></Where>", 99999, false, false, Microsoft.SharePoint.SPViewCollection.SPViewType.Html, false);

            System.Collections.Specialized.StringCollection errorimagesfields = new System.Collections.Specialized.StringCollection();
            errorimagesfields.AddRange(new string[] { FIELDNAME_SOURCEURL, FIELDNAME_ERRORURL, FIELDNAME_SOURCETITLE, FIELDNAME_ERRORFILETYPE, FIELDNAME_RESULT, "Edit" });
            // Only Image failures that are not ignored, grouped by failing URL.
            Microsoft.SharePoint.SPView errorimagesview = reportlist.Views.Add("Error images", errorimagesfields, "<GroupBy Collapse=\"TRUE\" GroupLimit=\"1000\"><FieldRef Name=\"ErrorUrlText\" /></GroupBy><Where><And><Eq><FieldRef Name=\"ErrorFileType\" /><Value Type=\"Text\">Image</Value></Eq><Neq><FieldRef Name=\"Ignore\" /><Value Type=\"Boolean\">1</Value></Neq></And></Where>", 99999, false, false, Microsoft.SharePoint.SPViewCollection.SPViewType.Html, false);

            System.Collections.Specialized.StringCollection ignoredlinksfields = new System.Collections.Specialized.StringCollection();
            ignoredlinksfields.AddRange(new string[] { FIELDNAME_SOURCEURL, FIELDNAME_ERRORURL, FIELDNAME_SOURCETITLE, FIELDNAME_ERRORFILETYPE, FIELDNAME_RESULT, "Edit" });
            // The only view that shows ignored rows; it has no grouping.
            Microsoft.SharePoint.SPView ignoredlinksview = reportlist.Views.Add("Ignored links", ignoredlinksfields, "<Where><Eq><FieldRef Name=\"Ignore\" /><Value Type=\"Boolean\">1</Value></Eq></Where>", 99999, false, false, Microsoft.SharePoint.SPViewCollection.SPViewType.Html, false);

            System.Diagnostics.Trace.WriteLine("ReportingList complete");
            return reportlist;
        }


        /// <summary>
        /// Reconciles the report list with the map by mark and sweep. Every existing item for this
        /// site collection is first marked for removal. Each still-broken source and target pair
        /// then either adds a new item or unmarks its existing ones, and every item still marked is
        /// finally deleted. Items of other site collections sharing the list are left alone because
        /// each query filters on SiteID.
        /// </summary>
        public void ReportErrors(Microsoft.SharePoint.SPWeb reportweb, DependencyMap dependencymap, Microsoft.SharePoint.SPSite site)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("Reporting to '{0}'", reportweb.ServerRelativeUrl));

            Microsoft.SharePoint.SPList reportlist = null;
            // The string indexer throws when no list has that title, so the empty catch leaves
            // null and the list is created below.
            try
            {
                reportlist = reportweb.Lists["DependencyReport"];
            }
            catch { }

            if (reportlist == null)
            {
                reportlist = this.CreateReportList(reportweb);
            }

            //retrieve any existing report-items
            System.Diagnostics.Trace.WriteLine(string.Format("Retrieving all broken links for site \"{0}\"",site.ID));
            string query;
            // Guid.ToString gives the same lowercase hyphenated form that is written into SiteID
            // below, so the text comparison finds items from earlier runs.
            query = string.Format("<Where><Eq><FieldRef Name='{0}'/><Value Type='Text'>{1}</Value></Eq></Where>", FIELDNAME_SITEID, site.ID.ToString());
            System.Diagnostics.Trace.WriteLine(query);
            Microsoft.SharePoint.SPQuery spquery = new Microsoft.SharePoint.SPQuery();
            spquery.Query = query;
            spquery.RowLimit = 0;

            //get all current broken links
            System.Diagnostics.Trace.WriteLine("Loading the resultset");
            Microsoft.SharePoint.SPListItemCollection currentitems = null;
            try
            {
                currentitems = reportlist.GetItems(spquery);
                System.Diagnostics.Trace.WriteLine("OK");
            }
            catch(Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Not OK");
                System.Diagnostics.Trace.WriteLine(ex.Message);
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                throw;
            }

            // Every existing item starts on the removal list, and an ID is only taken off when its
            // error is found again. Items added during this run were never on the list, so they
            // survive the sweep.
            System.Diagnostics.Trace.WriteLine(string.Format("Remembering the ID's of '{0}' listitems", currentitems.Count));
            //create a list of items currently in the reportlist
            System.Collections.Generic.List <int> removedids = new System.Collections.Generic.List <int> ();
            foreach (Microsoft.SharePoint.SPListItem li in currentitems)
            {
                removedids.Add(li.ID);
            }

            //all broken links in the dependencymap, storage is bound per-site, so only 1 is possible.
            DependencyMap.ResourceRow[] brokenresources = (DependencyMap.ResourceRow[])dependencymap.Resource.Select("error=true");
            System.Diagnostics.Trace.WriteLine(string.Format("Reporting '{0}' errors", brokenresources.Length));
            foreach (DependencyMap.ResourceRow brokenresource in brokenresources)
            {
                //get the source of the broken link
                DependencyMap.DependencyRow[] dependencies = brokenresource.GetDependencyRowsByResource_Link_Dependency();
                // A broken resource that nothing links to cannot be tied to a source page; it is
                // only logged, and the loop below does nothing for it.
                if (dependencies.Length == 0)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Warning! Error Url \"{0}\" could not be reported as no source-link was returned", brokenresource.Url));
                }

                foreach (DependencyMap.DependencyRow dependency in dependencies)
                {
                    DependencyMap.ResourceRow source = dependency.ResourceRowByFK_Resource_Source_Dependency;

                    //does another report item exist?
                    spquery = new Microsoft.SharePoint.SPQuery();
                    // Looks for an item with the same failing URL, source URL and site collection.
                    // SecurityElement.Escape turns characters such as & and < into XML entities so
                    // the URLs cannot break the CAML; for example, a&b becomes a&amp;b.
                    spquery.Query = string.Format("<Where><And><Eq><FieldRef Name='{0}'/><Value Type='Text'>{1}</Value></Eq><And><Eq><FieldRef Name='{2}'/><Value Type='Text'>{3}</Value></Eq><Eq><FieldRef Name='{4}'/><Value Type='Text'>{5}</Value></Eq></And></And></Where>",
                        FIELDNAME_ERRORURLTEXT, System.Security.SecurityElement.Escape(brokenresource.Url),
                        FIELDNAME_SOURCEURLTEXT, System.Security.SecurityElement.Escape(source.Url),
                        FIELDNAME_SITEID, site.ID.ToString());
                    spquery.RowLimit = 0;
                    Microsoft.SharePoint.SPListItemCollection itemscollection = reportlist.GetItems(spquery);
                    if (itemscollection == null || itemscollection.Count == 0)
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("Error reported: ErrorUrl '{0}'  SourceUrl '{1}'", brokenresource.Url, source.Url));

                        // For a new pair, SourceTitle takes the link text of the dependency,
                        // Result the content type recorded for the broken resource, and
                        // ErrorFileType the link type. SystemUpdate saves without changing the
                        // item's modified-by and modified-time values.
                        Microsoft.SharePoint.SPListItem li = reportlist.Items.Add();
                        li[FIELDNAME_ERRORURLTEXT] = brokenresource.Url;
                        li[FIELDNAME_ERRORURL] = brokenresource.Url;
                        li[FIELDNAME_SOURCEURLTEXT] = source.Url;
                        li[FIELDNAME_SOURCEURL] = source.Url;
                        li[FIELDNAME_SOURCETITLE] = dependency.Text;
                        li[FIELDNAME_SITEID] = site.ID.ToString();
                        li[FIELDNAME_RESULT] = brokenresource.ContentType;
                        li[FIELDNAME_ERRORFILETYPE] = dependency.Type.ToString();
                        li.SystemUpdate();
                    }
                    else
                    {
                        // Every matching item is unmarked, so duplicates of the same pair are all
                        // kept.
                        System.Diagnostics.Trace.WriteLine(string.Format("Error updated: ErrorUrl '{0}'  SourceUrl '{1}'", brokenresource.Url, source.Url));
                        //this was an existing error that is still broken, do not delete it!
                        //the itemscollection should contain exactly 1
                        foreach (Microsoft.SharePoint.SPListItem li in itemscollection)
                        {
                            //from the removal list remove this id, as it should be preserved
                            removedids.Remove(li.ID);
                        }
                    }
                }
            }

            //delete all non-updated current broken links
            System.Diagnostics.Trace.WriteLine(string.Format("There will be \"{0}\" items removed from the reportlist as these errors no longer occur", removedids.Count));
            // A failed delete is logged and skipped, so the remaining stale items are still
            // processed.
            foreach (int id in removedids)
            {
                try
                {
                    reportlist.Items.DeleteItemById(id);
                }
                catch
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Unable to delete not-updated item \"{0}\" from the reportlist", id));
                }
            }
        }


        /// <summary>
        /// Spiders a single Sitecollection. May be accessed from most Sitecollections
        /// </summary>
        /// <param name="storagecollection">The Storagecollection in which to persist the graph</param>
        /// <param name="site">The Sitecollection to process</param>
        public void ProcessSite(DependencyMapStorageCollection storagecollection, Microsoft.SharePoint.SPSite site)
        {
            // A second SPSite is opened for the same collection with the system account token so
            // that indexing and spidering run with full rights. It is disposed in the finally
            // block, while the site passed in stays owned by the caller.
            System.Diagnostics.Trace.WriteLine(string.Format("{0}: Processing Sitecollection '{1}'. ", this.GetType().FullName, site.MakeFullUrl(site.ServerRelativeUrl)));
            Microsoft.SharePoint.SPSite elevatedsite = new Microsoft.SharePoint.SPSite(site.ID, site.SystemAccount.UserToken);
            try
            {
                // There is one storage entry per site collection, keyed by its ID. A first run
                // creates and adds it. Later runs drop the previously stored map XML, which is
                // only written again if StoreMap is on.
                DependencyMapStorage storage = storagecollection.GetValue<DependencyMapStorage>(site.ID);
                DependencyMap dependencymap = new DependencyMap();
                if (storage == null)
                {
                    storage = new DependencyMapStorage(site.ID.ToString(), this.WebApplication, site.ID);
                    storagecollection.Add(storage);
                }
                else
                {
                    storage.dependencymap = null;
                }
                // Counters and spidering times are reset before indexing starts, so while indexing
                // runs the entry reads as not yet spidered.
                storage.SpideredItemCount = 0;
                storage.SpideredData = 0;
                storage.SpideringStarted = DateTime.MinValue;
                storage.SpideringCompleted = DateTime.MinValue;
                storage.IndexingStarted = DateTime.Now;
                // The indexer and the spider fill the same map through this class's callbacks.
                // Indexing runs first, so the spider starts with the rows the indexer added.
                SPSiteIndexer indexer = new SPSiteIndexer(dependencymap, this.AddOrGetResource);
                indexer.Index(elevatedsite);
                storage.IndexingCompleted = DateTime.Now;
                storage.IndexedItemCount = indexer.IndexCount;

                storage.SpideringStarted = DateTime.Now;
                SPSiteSpider spider = new SPSiteSpider(dependencymap, this.AddOrGetResource, this.AddDependency);
                spider.Spider(elevatedsite);
                storage.SpideringCompleted = DateTime.Now;
                storage.SpideredItemCount = spider.SpiderCount;
                storage.SpideredData = spider.SpiderData;
                using (Microsoft.SharePoint.SPWeb web = site.OpenWeb(site.RootWeb.ID))
                {
                    // bool.TryParse leaves value false for anything that does not parse as a
                    // boolean, so only a value parsing as true stores the graph.
                    if (web.Properties.ContainsKey("DependencySpider.StoreMap"))
                    {
                        bool value = false;
                        bool.TryParse(web.Properties["DependencySpider.StoreMap"], out value);
                        if (value)
                        {
                            System.IO.StringWriter writer = new System.IO.StringWriter();
                            dependencymap.WriteXml(writer);
                            storage.dependencymap = writer.GetStringBuilder().ToString();
                        }
                    }
                }
                // Saves counters, times and the optional XML in one update.
                storage.Update();


                // Reporting uses the in-memory map, so it runs whether or not the map was stored.
                using (Microsoft.SharePoint.SPWeb web = site.OpenWeb(site.RootWeb.ID))
                {
                    //Receiving web
                    if (web.Properties.ContainsKey("DependencySpider.Report"))
                    {
                        string reportsite = web.Properties["DependencySpider.Report"];
                        if (!string.IsNullOrEmpty(reportsite))
                        {
                            System.Diagnostics.Trace.WriteLine("Reporting to: " + reportsite);
                            // The reporting site is first opened as the current user only to read
                            // its system account token, then reopened with that token. OpenWeb
                            // without arguments returns the web that the URL points to.
                            using (Microsoft.SharePoint.SPSite elevatedreportingsite = new Microsoft.SharePoint.SPSite(reportsite))
                            {
                                using (Microsoft.SharePoint.SPSite elevatedreportingsitecollection = new Microsoft.SharePoint.SPSite(reportsite, elevatedreportingsite.SystemAccount.UserToken))
                                {
                                    using (Microsoft.SharePoint.SPWeb reportingweb = elevatedreportingsitecollection.OpenWeb())
                                    {
                                        this.ReportErrors(reportingweb, dependencymap, site);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (elevatedsite != null)
                {
                    elevatedsite.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Spiders all site-collections in the farm
        /// </summary>
        /// <param name="targetInstanceId"></param>
        public override void Execute(Guid targetInstanceId)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("{0}: Execute - start",this.GetType().FullName));           
            try
            {
                // A single storage collection serves every site collection of this web
                // application.
                DependencyMapStorageCollection storagecollection = new DependencyMapStorageCollection(this.WebApplication);
                // Walks the site collections from the last index down to 0.
                for (int x = WebApplication.Sites.Count - 1; x >= 0; x--)
                {
                    // Each SPSite taken from the collection is disposed in the finally block
                    // below, also after a failure.
                    Microsoft.SharePoint.SPSite site = WebApplication.Sites[x];
                    try
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("{0}: Sitecollection '{1}'.", this.GetType().FullName, site.MakeFullUrl(site.ServerRelativeUrl)));

                        // A site collection is processed only when its root web has
                        // DependencySpider.Enabled parsing as true. A missing or unparsable value
                        // leaves it off.
                        bool enabled = false;
                        using (Microsoft.SharePoint.SPWeb web = site.OpenWeb(site.RootWeb.ID))
                        {
                            if (web.Properties.ContainsKey("DependencySpider.Enabled"))
                            {
                                bool.TryParse(web.Properties["DependencySpider.Enabled"], out enabled);
                            }
                        }
                        if (enabled)
                        {
                            this.ProcessSite(storagecollection, site);
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine(string.Format("{0}: DependencySpider is not enabled for Sitecollection '{1}'.", this.GetType().FullName, site.MakeFullUrl(site.ServerRelativeUrl)));
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error in one site collection is logged, and the loop moves on to the
                        // next.
                        System.Diagnostics.Trace.WriteLine(string.Format("{0}: Error\r\n{1}", this.GetType().FullName, ex.ToString()));
                    }
                    finally
                    {
                        site.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-site handling, such as creating the storage
                // collection, so base.Execute and the end trace still run.
                System.Diagnostics.Trace.WriteLine(string.Format("{0}: Error\r\n{1}", this.GetType().FullName, ex.ToString()));
            }
            base.Execute(targetInstanceId);
            System.Diagnostics.Trace.WriteLine(string.Format("{0}: Execute - end", this.GetType().FullName));
        }
    }
}
