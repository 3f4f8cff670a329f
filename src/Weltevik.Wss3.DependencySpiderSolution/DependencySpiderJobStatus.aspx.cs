/*
 * Reports the last indexing and spidering run for the current site collection. On every request
 * CreateChildControls calls ShowData, which looks up the site's stored entry by site ID and parses
 * its XML dependency map into a DependencyMap dataset. ShowData binds two repeaters from that
 * dataset and fills the timing, count and size labels. rptErrors_ItemDataBound links each failing
 * resource to UrlReferers.aspx so the pages that refer to it can be listed.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using System.Security.Permissions;
using System.IO;
using System.Data;

namespace Weltevik.Wss3.DependencySpiderSolution
{
    public class DependencySpiderJobStatus : LayoutsPageBase
    {
        protected PlaceHolder MainContent;
        protected Label lblIndexerStarted;
        protected Label lblIndexerCompleted;
        protected Label lblIndexerCount;
        protected Label lblSpiderStarted;
        protected Label lblSpiderCompleted;
        protected Label lblSpiderCount;
        protected Label lblSpiderData;
        protected Label lblDatasetSize;
        protected Repeater rptUnlinkedSPObjects;
        protected Repeater rptErrors;

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Does nothing when the site has no stored entry; with an entry but an empty map, the
        /// repeaters stay unbound and only the counters and timestamps are filled.
        /// </summary>
        private void ShowData()
        {
            SPSite thisSite = SPContext.Current.Site;
            DependencyMapStorageCollection storageCollection = new DependencyMapStorageCollection(thisSite.WebApplication);

            DependencyMapStorage storage  = storageCollection.GetValue<DependencyMapStorage>(thisSite.ID);

            if (storage != null)
            {
                if (string.IsNullOrEmpty(storage.dependencymap) == false)
                {
                    DependencyMap dataSet = new DependencyMap();

                    StringReader reader = new StringReader(storage.dependencymap);

                    dataSet.ReadXml(reader);

                    reader.Close();
                    List<DependencyMap.ResourceRow> unlinkedSPObjects = new List<DependencyMap.ResourceRow>();
                    // An unlinked object is a SharePoint item (SPID set) without an error that no
                    // dependency row names as its link target; the list is sorted by Url.
                    foreach (DependencyMap.ResourceRow row in dataSet.Resource.Select("(SPID IS NOT NULL and error=false)", "Url"))
                    {
                        DependencyMap.DependencyRow[] deps = row.GetDependencyRowsByResource_Link_Dependency();
                        if (deps == null || deps.Length == 0)
                        {
                            unlinkedSPObjects.Add(row);
                        }
                    }
                    rptUnlinkedSPObjects.DataSource = unlinkedSPObjects;
                    rptUnlinkedSPObjects.DataBind();

                    List<DependencyMap.ResourceRow> errors = new List<DependencyMap.ResourceRow>();
                    foreach (DependencyMap.ResourceRow row in dataSet.Resource.Select("error=true", "ContentType ASC"))
                    {
                        errors.Add(row);
                    }
                    rptErrors.DataSource = errors;
                    // Attaches the handler just before DataBind so it fills the Referer link for
                    // each error row in this binding.
                    rptErrors.ItemDataBound += new RepeaterItemEventHandler(rptErrors_ItemDataBound);
                    rptErrors.DataBind();
                }
                if (storage.dependencymap != null)
                    lblDatasetSize.Text = (storage.dependencymap.Length/1024).ToString();
  
                // DateTime.MinValue marks a phase that has not started or finished, and in that
                // case the label keeps its markup default.
                if(storage.IndexingStarted.Equals(DateTime.MinValue)==false)
                    lblIndexerStarted.Text=storage.IndexingStarted.ToString();
                if (storage.IndexingCompleted.Equals(DateTime.MinValue)==false)
                    lblIndexerCompleted.Text = storage.IndexingCompleted.ToString();
                
                lblIndexerCount.Text = storage.IndexedItemCount.ToString();
                    
                if (storage.SpideringStarted.Equals(DateTime.MinValue) == false)
                    lblSpiderStarted.Text = storage.SpideringStarted.ToString();
                if (storage.SpideringCompleted.Equals(DateTime.MinValue) == false)
                    lblSpiderCompleted.Text = storage.SpideringCompleted.ToString();

                lblSpiderCount.Text = storage.SpideredItemCount.ToString();
                lblSpiderData.Text = (storage.SpideredData/1024).ToString();
            }
        }

        private void rptErrors_ItemDataBound(object sender, System.Web.UI.WebControls.RepeaterItemEventArgs e)
        {
            // Handles only data items, because header, footer and separator items carry no data
            // row.
            if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
            {
                HyperLink ReferedUrl = (HyperLink)e.Item.FindControl("Referer");
                DependencyMap.ResourceRow dataItem = (DependencyMap.ResourceRow)e.Item.DataItem;
                if (ReferedUrl != null && dataItem != null)
                {
                    // URL-encodes the resource URL so its own query characters survive;
                    // UrlReferers reads it back from the Url parameter.
                    ReferedUrl.NavigateUrl = "UrlReferers.aspx?Url=" + HttpUtility.UrlEncode(dataItem.Url);
                }
            }
        }

        /// <summary>
        /// Runs ShowData on every request, postbacks included, before the base creates the
        /// remaining controls.
        /// </summary>
        protected override void CreateChildControls()
        {
            ShowData();
             base.CreateChildControls();
        }
    }
}
