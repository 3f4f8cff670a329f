/*
 * Provides a settings page that stores the dependency spider's options as string properties on the
 * site collection's root web and shows them again. On the first request, CreateChildControls calls
 * SyncControls to copy the stored values into the checkboxes, URL selector and rule boxes. On
 * postback, btnSave_Click validates the report URL and each crawl rule, then writes the checkbox
 * values and only the URL and rule values that pass. It commits the property bag once and re-runs
 * SyncControls so the form shows what is actually stored. lblStatus holds the only error message,
 * and whether it is empty also decides whether the report URL is saved.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Publishing.WebControls;
using Microsoft.SharePoint.Publishing.Administration;

using System.Security.Permissions;


namespace Weltevik.Wss3.DependencySpiderSolution
{
    public class DependencySpiderConfiguration : LayoutsPageBase
    {
        protected PlaceHolder MainContent;
        /// <summary>
        /// Picker for the report target; its AssetUrl may be a full site URL or one relative to the
        /// current site collection, and btnSave_Click can rewrite it to the absolute form.
        /// </summary>
        protected AssetUrlSelector selReportingList;
        protected CheckBox cbEnabled;
        protected CheckBox cbSpiderEnabled;
        protected CheckBox cbStoreMap;
        /// <summary>
        /// Holds one regular expression per line, with lines separated by CRLF; CheckCrawlRules
        /// validates each line on save.
        /// </summary>
        protected TextBox tbExcludeCrawlRules;
        protected TextBox tbIncludeCrawlRules;
        protected Label lblStatus;


        protected void Page_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Copies each setting from the root web's property bag into its control and skips any
        /// control that is null. A missing key leaves a checkbox unchecked and a text control null.
        /// A value that Boolean.TryParse rejects also unchecks the box, so a stored "True" checks
        /// it, while "yes" or a null value does not.
        /// </summary>
        public void SyncControls()
        {
            // Opens the root web by ID as its own SPWeb instance, which the using block then
            // disposes.
            using (SPWeb rootWeb = Site.OpenWeb(Site.RootWeb.ID))
            {
                if (cbEnabled != null)
                {
                    if (rootWeb.Properties.ContainsKey(DependencySpiderFeatureReceiver.DEPENDENCYSPIDERENABLEDKEY) == false)
                    {
                        cbEnabled.Checked = false;
                    }
                    else
                    {
                        bool enabled = false;
                        if (Boolean.TryParse(rootWeb.Properties[DependencySpiderFeatureReceiver.DEPENDENCYSPIDERENABLEDKEY], out enabled) == true)
                        {
                            cbEnabled.Checked = enabled;
                        }
                        else
                        {
                            cbEnabled.Checked = false;
                        }
                    }
                }

                if (selReportingList != null)
                {
                    if (rootWeb.Properties.ContainsKey(DependencySpiderFeatureReceiver.DEPENDENCYSPIDERREPORTKEY) == false)
                    {
                        selReportingList.AssetUrl = null;
                    }
                    else
                    {
                        // Shows the stored URL unchanged; if btnSave_Click had to expand a
                        // relative selection, this is the expanded absolute URL.
                        selReportingList.AssetUrl = rootWeb.Properties[DependencySpiderFeatureReceiver.DEPENDENCYSPIDERREPORTKEY];
                    }
                }

                if (cbStoreMap != null)
                {
                    if (rootWeb.Properties.ContainsKey(DependencySpiderFeatureReceiver.DEPENDENCYSPIDERSTOREMAPKEY) == false)
                    {
                        cbStoreMap.Checked = false;
                    }
                    else
                    {
                        bool storemap = false;
                        if (Boolean.TryParse(rootWeb.Properties[DependencySpiderFeatureReceiver.DEPENDENCYSPIDERSTOREMAPKEY], out storemap) == true)
                        {
                            cbStoreMap.Checked = storemap;
                        }
                        else
                        {
                            cbStoreMap.Checked = false;
                        }
                    }
                }


                if (cbSpiderEnabled != null)
                {
                    if (rootWeb.Properties.ContainsKey(DependencySpiderFeatureReceiver.DEPENDENCYSPIDERSPIDERENABLEDKEY) == false)
                    {
                        cbSpiderEnabled.Checked = false;
                    }
                    else
                    {
                        bool enabled = false;
                        if (bool.TryParse(rootWeb.Properties[DependencySpiderFeatureReceiver.DEPENDENCYSPIDERSPIDERENABLEDKEY], out enabled) == true)
                        {
                            cbSpiderEnabled.Checked = enabled;
                        }
                        else
                        {
                            cbSpiderEnabled.Checked = false;
                        }
                    }
                }

                if (tbExcludeCrawlRules != null)
                {
                    if (rootWeb.Properties.ContainsKey(DependencySpiderFeatureReceiver.DEPENDENCYSPIDEREXCLUDERULESKEY) == false)
                    {
                        tbExcludeCrawlRules.Text = null;
                    }
                    else
                    {
                        tbExcludeCrawlRules.Text = rootWeb.Properties[DependencySpiderFeatureReceiver.DEPENDENCYSPIDEREXCLUDERULESKEY];
                    }
                }

                if (tbIncludeCrawlRules != null)
                {
                    if (rootWeb.Properties.ContainsKey(DependencySpiderFeatureReceiver.DEPENDENCYSPIDERINCLUDERULESKEY) == false)
                    {
                        tbIncludeCrawlRules.Text = null;
                    }
                    else
                    {
                        tbIncludeCrawlRules.Text = rootWeb.Properties[DependencySpiderFeatureReceiver.DEPENDENCYSPIDERINCLUDERULESKEY];
                    }
                }

            }
        }

        /// <summary>
        /// Loads stored values only on the first request. On postbacks the controls keep the posted
        /// input for btnSave_Click, which re-syncs them itself after saving.
        /// </summary>
        protected override void CreateChildControls()
        {
            if (IsPostBack == false)
            {
                SyncControls();
            }
             base.CreateChildControls();
        }

        /// <summary>
        /// Returns true when every non-empty CRLF-separated line compiles as a .NET regular
        /// expression. At the first line that fails, it writes that rule and the parser's message
        /// to lblStatus and returns false. Empty text yields no lines and passes. For example,
        /// "a.*\r\n\r\n[b" skips the blank line and fails on "[b".
        /// </summary>
        private bool CheckCrawlRules(string rules)
        {
            foreach (string rule in rules.Split(new string[] { "\r\n" },StringSplitOptions.RemoveEmptyEntries))
	        {
                Regex regex;
                try
                {
                    // The Regex constructor throws on invalid syntax, and that exception is what
                    // marks a rule as bad.
                    regex = new Regex(rule);
                }
                catch (Exception ex)
                {
                    lblStatus.Text = String.Format("Failed parsing CrawlRule: {0}.\r\nError: {1}", rule, ex.Message);
                    return false;
                }
	        }
            return true;
        }

        /// <summary>
        /// Writes the form back to the root web's property bag and commits once with
        /// Properties.Update, then reloads the controls from storage. Checkbox states are stored as
        /// "True" or "False". The report URL and crawl rules are stored only when they validate, so
        /// rejected input is replaced by the old stored value when SyncControls runs at the end.
        /// </summary>
        protected void btnSave_Click(object sender, EventArgs e)
        {
            // Clearing the status first matters, because the report URL check below uses an empty
            // status as its success flag.
            lblStatus.Text = "";
            using (SPWeb rootWeb = Site.OpenWeb(Site.RootWeb.ID))
            {
                if (cbEnabled != null)
                {
                    rootWeb.Properties[DependencySpiderFeatureReceiver.DEPENDENCYSPIDERENABLEDKEY] = cbEnabled.Checked.ToString();
                }

                if (selReportingList != null)
                {
                    // First probes the selected value as a full site URL; the web is opened only
                    // to prove the URL resolves, and nothing is read from it.
                    try
                        {
                            using (SPSite testSite = new SPSite(selReportingList.AssetUrl))
                            {
                                using (SPWeb testWeb = testSite.OpenWeb())
                                {
                                }
                            }
                        }
                        catch 
                        {
                            // If the probe fails, the value is treated as relative to the current
                            // site collection and combined with the site URL. When that combined
                            // URL opens, it replaces the selection and is the value that gets
                            // saved.
                            string url = SPUrlUtility.CombineUrl(SPContext.Current.Site.Url, selReportingList.AssetUrl);
                            try
                            {
                                using (SPSite testSite = new SPSite(url))
                                {
                                    using (SPWeb testWeb = testSite.OpenWeb())
                                    {
                                        selReportingList.AssetUrl = url;
                                    }
                                }
                            }
                            catch
                            {
                                lblStatus.Text = String.Format("The Url '{0}' does not seem valid",selReportingList.AssetUrl);
                            }
                        }
                        
                    // Saves the report URL only if the fallback probe did not fail. This check
                    // runs before the crawl rule checks, which also write lblStatus, so their
                    // messages cannot block the report URL, and a bad report URL does not stop the
                    // later settings from being saved.
                    if (lblStatus.Text.Length == 0)
                        rootWeb.Properties[DependencySpiderFeatureReceiver.DEPENDENCYSPIDERREPORTKEY] = selReportingList.AssetUrl;
                }

                if (cbStoreMap != null)
                {
                    rootWeb.Properties[DependencySpiderFeatureReceiver.DEPENDENCYSPIDERSTOREMAPKEY] = cbStoreMap.Checked.ToString();
                }

                if (cbSpiderEnabled != null)
                {
                    rootWeb.Properties[DependencySpiderFeatureReceiver.DEPENDENCYSPIDERSPIDERENABLEDKEY] = cbSpiderEnabled.Checked.ToString();
                }

                if (tbExcludeCrawlRules != null)
                {
                    // Rules that fail to compile are not stored; the previous value stays and
                    // reappears after SyncControls.
                    if (CheckCrawlRules(tbExcludeCrawlRules.Text))
                        rootWeb.Properties[DependencySpiderFeatureReceiver.DEPENDENCYSPIDEREXCLUDERULESKEY] = tbExcludeCrawlRules.Text;
                }

                if (tbIncludeCrawlRules != null)
                {
                    if (CheckCrawlRules(tbIncludeCrawlRules.Text))
                        rootWeb.Properties[DependencySpiderFeatureReceiver.DEPENDENCYSPIDERINCLUDERULESKEY] = tbIncludeCrawlRules.Text;
                }

                // This single commit persists every assignment above; until it runs, the property
                // changes exist only in memory.
                rootWeb.Properties.Update();
            }
            SyncControls();
        }
    }
}
