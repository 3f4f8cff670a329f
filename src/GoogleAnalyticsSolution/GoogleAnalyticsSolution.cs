/*
 * Stores per-zone Google Analytics settings as string properties on SharePoint webs and injects
 * the tracking script into rendered pages. GoogleAnalyticsLoader reads a setting by walking from a
 * web up through its parents until one holds the key for the zone, and its setters write or remove
 * those keys. Its CreateChildControls resolves the tracker code and the edit-mode and
 * authenticated flags, falling back to the control's own properties, and emits the script only
 * when the page mode and the user allow it. ManageGoogleAnalytics shows, for a chosen zone, the
 * inherited parent values and the web's own values, and saves choices back through the setters
 * before one web.Update. A missing key means inherit; an empty tracker code means disabled.
 */
using System;
using System.Text;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace GoogleAnalyticsSolution
{
    public class GoogleAnalyticsLoader : System.Web.UI.Control
    {

        /// <summary>
        /// Each stored key is a prefix plus the SPUrlZone name, e.g.
        /// "GoogleAnalyticsTrackerCode_Default"; the setters below spell the same strings out
        /// literally, so both places must change together.
        /// </summary>
        private static string GATC_PREFIX = "GoogleAnalyticsTrackerCode_";
        private static string GATEM_PREFIX = "GoogleAnalyticsTrackEditMode_";
        private static string GATTA_PREFIX = "GoogleAnalyticsTrackAuthenticated_";

        private string _GoogleAnalyticsUrl;
        /// <summary>
        /// Fallback values set on the control; CreateChildControls replaces each with a web
        /// property whenever one is found for the current zone.
        /// </summary>
        private string _TrackerCode;
        private bool _TrackAuthenticated;
        private bool _TrackEditMode;

        #region control properties

        public string GoogleAnalyticsUrl
        {
            get { return _GoogleAnalyticsUrl; }
            set { _GoogleAnalyticsUrl = value; }
        }

        public string TrackerCode
        {
            get { return _TrackerCode; }
            set { _TrackerCode = value; }
        }

        public bool TrackAuthenticated
        {
            get { return _TrackAuthenticated; }
            set { _TrackAuthenticated = value; }
        }

        public bool TrackEditMode
        {
            get { return _TrackEditMode; }
            set { _TrackEditMode = value; }
        }

        #endregion

        #region control methods

        /// <summary>
        /// Returns the first value found for prefix + zone, starting at startweb and, when recurse
        /// is true, moving to each parent until the root web has been checked; with recurse false
        /// only startweb is read. The search stops at the first web holding the key, even if its
        /// value is an empty string, which is how a web blocks inheritance. Returns null when
        /// either argument is null, no web holds the key, or any exception occurs (the exception is
        /// logged, not rethrown).
        /// </summary>
        public static string GetRecursiveWebStringProperty(SPSite site, SPWeb startweb, SPUrlZone zone, bool recurse, string PropertyPrefix)
        {
            if (startweb == null)
                return null;

            if (site == null)
                return null;

            try
            {
                // The loop works on web IDs and opens each web through site.OpenWeb, so every web
                // opened here is disposed by the using block while the caller's startweb is left
                // untouched.
                Guid web = startweb.ID;
                while (!web.Equals(Guid.Empty))
                {
                    using (SPWeb exweb = site.OpenWeb(web))
                    {
                        if (exweb.AllProperties.ContainsKey(PropertyPrefix + zone.ToString()))
                        {
                            // A stored value that is not a string makes this cast throw, which
                            // lands in the catch and yields null.
                            return (string)exweb.AllProperties[PropertyPrefix + zone.ToString()];
                        }
                        else
                        {
                            if (recurse)
                            {
                                // The root web has Guid.Empty as its parent ID, so the loop ends
                                // after the root has been checked.
                                web = exweb.ParentWebId;
                            }
                            else
                                web = Guid.Empty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The event log write runs with elevated privileges so it does not depend on the
                // requesting user's rights.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    System.Diagnostics.EventLog.WriteEntry("GoogleAnalyticsLoader", ex.ToString(), System.Diagnostics.EventLogEntryType.Warning);
                });
            }

            return null;
        }


        public static string GetTrackerCode(SPSite site, SPWeb web, SPUrlZone zone, bool recurse)
        {
            return GetRecursiveWebStringProperty(site, web, zone, recurse, GATC_PREFIX);
        }

        /// <summary>
        /// Yields null when no key is found or the stored text does not parse as a boolean
        /// (bool.TryParse on null returns false). Example: "True" gives true, "yes" gives null and
        /// is treated as not set.
        /// </summary>
        public static bool? GetTrackEditMode(SPSite site, SPWeb web, SPUrlZone zone, bool recurse)
        {
            bool edit;
            if (bool.TryParse(GetRecursiveWebStringProperty(site, web, zone, recurse, GATEM_PREFIX), out edit))
            {
                return edit;
            }

            return null;
        }

        public static bool? GetTrackAuthenticated(SPSite site, SPWeb web, SPUrlZone zone, bool recurse)
        {
            bool auth;
            if (bool.TryParse(GetRecursiveWebStringProperty(site, web, zone, recurse, GATTA_PREFIX), out auth))
            {
                return auth;
            }

            return null;
        }

        /// <summary>
        /// null removes the key so the web inherits, an empty string stores "disabled", and any
        /// other text stores the code. Only the in-memory property bag changes; the caller must
        /// call web.Update to persist it.
        /// </summary>
        public static void SetTrackerCode(SPWeb web, SPUrlZone zone, string code)
        {
            if (code == null)
            {
                web.AllProperties.Remove("GoogleAnalyticsTrackerCode_" + zone.ToString());
            }
            else
            {
                web.AllProperties["GoogleAnalyticsTrackerCode_" + zone.ToString()] = code;
            }
        }

        /// <summary>
        /// value.ToString() writes "True" or "False", the forms GetTrackAuthenticated parses back;
        /// null removes the key so the value is inherited.
        /// </summary>
        public static void SetTrackAuthenticated(SPWeb web, SPUrlZone zone, bool? value)
        {
            if (value.HasValue)
            {
                web.AllProperties["GoogleAnalyticsTrackAuthenticated_" + zone.ToString()] = value.Value.ToString();
            }
            else
            {
                web.AllProperties.Remove("GoogleAnalyticsTrackAuthenticated_" + zone.ToString());
            }
        }

        public static void SetTrackEditMode(SPWeb web, SPUrlZone zone, bool? value)
        {
            if (value.HasValue)
            {
                web.AllProperties["GoogleAnalyticsTrackEditMode_" + zone.ToString()] = value.Value.ToString();
            }
            else
            {
                web.AllProperties.Remove("GoogleAnalyticsTrackEditMode_" + zone.ToString());
            }
        }

        /// <summary>
        /// Resolves each setting as web property (searched upward for the request's zone) over
        /// control property, then emits the script only when the page is in display mode or
        /// edit-mode tracking is on, the user is anonymous or authenticated tracking is on, and the
        /// tracker code is non-empty. Any failure is logged as an error and the control renders
        /// nothing.
        /// </summary>
        protected override void CreateChildControls()
        {
            try
            {
                string trackerCode = this.TrackerCode;
                bool trackEditMode = this.TrackEditMode;
                bool trackAuth = this.TrackAuthenticated;

                SPSite site = Microsoft.SharePoint.SPContext.Current.Site;
                SPWeb web = Microsoft.SharePoint.SPContext.Current.Web;
                if (site != null && web != null)
                {
                    // site.Zone is the zone of the current request, so the same web can carry
                    // different settings per alternate URL.
                    bool? tem = GoogleAnalyticsLoader.GetTrackEditMode(site, web, site.Zone, true);
                    if (tem.HasValue)
                    {
                        trackEditMode = tem.Value;
                    }

                    bool? ta = GoogleAnalyticsLoader.GetTrackAuthenticated(site, web, site.Zone, true);
                    if (ta.HasValue)
                    {
                        trackAuth = ta.Value;
                    }

                    string tc = GoogleAnalyticsLoader.GetTrackerCode(site, web, site.Zone, true);
                    // A found empty string still replaces the control's own code, so a web marked
                    // disabled suppresses output even when TrackerCode is set on the control.
                    if (tc != null)
                        trackerCode = tc;
                }

                if ((Microsoft.SharePoint.SPContext.Current.FormContext.FormMode == SPControlMode.Display) || trackEditMode)
                {
                    // CurrentUser is null for anonymous requests; signed-in users are tracked only
                    // when trackAuth is true.
                    if (web.CurrentUser == null || trackAuth)
                    {
                        if (!String.IsNullOrEmpty(trackerCode))
                        {
                            System.Web.UI.WebControls.Literal lit = new System.Web.UI.WebControls.Literal();
                            this.Controls.Add(lit);
                            // Doubled braces are literal braces for string.Format; {0} is the
                            // tracker code passed through EncodeJsString so it cannot end the
                            // JavaScript string literal. The loader script picks the ssl host on
                            // https pages.
                            lit.Text = string.Format("<script language=\"javascript\" type=\"text/javascript\">" +
                                       "var gaJsHost = ((\"https:\" == document.location.protocol) ? \"https://ssl.\" : \"http://www.\");" +
                                       "document.write(unescape(\"%3Cscript src='\" + gaJsHost + \"google-analytics.com/ga.js' type='text/javascript'%3E%3C/script%3E\"));" +
                              "</script>" +
                              "<script type=\"text/javascript\">" +
                              "try{{" +
                              "var pageTracker = _gat._getTracker(\"{0}\");" +
                              "pageTracker._trackPageview();" +
                              "}} catch(err) {{}}</script>", EncodeJsString(trackerCode));
                        }


                        base.CreateChildControls();
                    }
                }
            }
            catch (Exception ex)
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    System.Diagnostics.EventLog.WriteEntry(GetType().FullName, ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                });
            }
        }

        private static string EncodeJsString(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' || c == ' ')
                    sb.Append(c);
                else
                    sb.AppendFormat("\\u{0:x4}", (int)c);
            }
            return sb.ToString();
        }

        #endregion

    }

    /// <summary>
    /// Settings page: one dropdown selects the zone, and each of the three settings has Inherit,
    /// Enabled/Override and Disabled choices that map to a removed key, a stored value, or a stored
    /// false/empty value.
    /// </summary>
    public class ManageGoogleAnalytics : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        protected Label lblStatus;
        protected DropDownList ddlZone;
        protected Label lblZoneUrls;
        protected RadioButton rbInherit;
        protected RadioButton rbOverride;
        protected RadioButton rbDisable;
        protected TextBox tbWebTrackerCode;
        protected Label lblParentCode;

        protected Label lblParentTA;
        protected RadioButton rbTAInherit;
        protected RadioButton rbTAEnabled;
        protected RadioButton rbTADisabled;

        protected Label lblParentTE;
        protected RadioButton rbTEInherit;
        protected RadioButton rbTEEnabled;
        protected RadioButton rbTEDisabled;

        /// <summary>
        /// On the first request only, fills the zone list with every SPUrlZone name, preselects the
        /// zone of the current request and loads its values.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            if (!IsPostBack && Microsoft.SharePoint.SPContext.Current != null && SPContext.Current.Web != null)
            {
                string[] zones = Enum.GetNames(typeof(SPUrlZone));
                foreach (string s in zones)
                {

                    ddlZone.Items.Add(s);
                }
                SPUrlZone zone = SPContext.Current.Site.Zone;
                // Items were added by name, so text and value are both the enum name; this is what
                // lets Enum.Parse read SelectedValue later.
                ListItem li = ddlZone.Items.FindByText(Enum.GetName(typeof(SPUrlZone), zone));
                if (li != null)
                {
                    li.Selected = true;
                }
                ShowData();
            }
            base.OnLoad(e);
        }

        /// <summary>
        /// For the selected zone, lists the web application's alternate URLs in that zone, then for
        /// each setting shows the value inherited from parent webs (recursive search from
        /// ParentWeb) in a label and this web's own value (non-recursive) in the radio buttons,
        /// defaulting to Inherit.
        /// </summary>
        public void ShowData()
        {
            SPSite site = Microsoft.SharePoint.SPContext.Current.Site;
            SPWeb web = Microsoft.SharePoint.SPContext.Current.Web;

            SPUrlZone zone = (SPUrlZone)Enum.Parse(typeof(SPUrlZone), ddlZone.SelectedValue);
            lblZoneUrls.Text = "";
            foreach (SPAlternateUrl url in Microsoft.SharePoint.SPContext.Current.Site.WebApplication.AlternateUrls)
            {
                if (url.UrlZone.Equals(zone))
                {
                    if (lblZoneUrls.Text.Length > 0) lblZoneUrls.Text += ", ";
                    lblZoneUrls.Text += url.IncomingUrl;
                }

            }

            tbWebTrackerCode.Text = string.Empty;
            rbInherit.Checked = true;
            rbDisable.Checked = false;
            rbOverride.Checked = false;

            // On the root web ParentWeb is null, so the lookup returns null and the page reports
            // that no parent value is set.
            string parenttc = GoogleAnalyticsLoader.GetTrackerCode(site, web.ParentWeb, zone, true);
            // null means no parent holds the key, an empty string means a parent disabled
            // tracking, and anything else is a code, HTML-encoded before it goes into the label.
            if (parenttc == null)
            {
                lblParentCode.Text = "No TrackerCode has been set on ParentWebs";
            }
            else if (parenttc == string.Empty)
            {
                lblParentCode.Text = "The TrackerCode has been set to Disabled on ParentWebs";
            }
            else
            {
                lblParentCode.Text = System.Web.HttpUtility.HtmlEncode(parenttc);
            }

            tbWebTrackerCode.Text = string.Empty;

            // Non-recursive, so only this web's own key is read; when it is absent Inherit stays
            // checked and the text box stays empty.
            string ourtc = GoogleAnalyticsLoader.GetTrackerCode(site, web, zone, false);
            if (ourtc == string.Empty)
            {
                rbDisable.Checked = true;
            }
            else if (ourtc != null)
            {
                rbOverride.Checked = true;
                tbWebTrackerCode.Text = ourtc;
            }


            rbTAInherit.Checked = true;
            rbTADisabled.Checked = false;
            rbTAEnabled.Checked = false;

            bool? parentta = GoogleAnalyticsLoader.GetTrackAuthenticated(site, web.ParentWeb, zone, true);
            if (!parentta.HasValue)
            {
                lblParentTA.Text = "This setting is not set on ParentWebs";
            }
            else
            {
                if (parentta.Value)
                {
                    // Uses the radio button's own caption so the label wording matches the choices
                    // on the page.
                    lblParentTA.Text = string.Format("This setting has been set to \"{0}\" on ParentWebs", rbTAEnabled.Text);
                }
                else
                {
                    lblParentTA.Text = string.Format("This setting has been set to \"{0}\" on ParentWebs", rbTADisabled.Text);
                }
            }

            bool? mota = GoogleAnalyticsLoader.GetTrackAuthenticated(site, web, zone, false);
            if (mota.HasValue)
            {
                if (mota.Value)
                {
                    rbTAEnabled.Checked = true;
                }
                else
                {
                    rbTADisabled.Checked = true;
                }
            }

            rbTEInherit.Checked = true;
            rbTEDisabled.Checked = false;
            rbTEEnabled.Checked = false;

            bool? parentte = GoogleAnalyticsLoader.GetTrackEditMode(site, web.ParentWeb, zone, true);
            if (!parentte.HasValue)
            {
                lblParentTE.Text = "This setting is not set on ParentWebs";
            }
            else
            {
                if (parentte.Value)
                {
                    lblParentTE.Text = string.Format("This setting has been set to \"{0}\" on ParentWebs", rbTEEnabled.Text);
                }
                else
                {
                    lblParentTE.Text = string.Format("This setting has been set to \"{0}\" on ParentWebs", rbTEDisabled.Text);
                }
            }

            bool? mote = GoogleAnalyticsLoader.GetTrackEditMode(site, web, zone, false);
            if (mote.HasValue)
            {
                if (mote.Value)
                {
                    rbTEEnabled.Checked = true;
                }
                else
                {
                    rbTEDisabled.Checked = true;
                }
            }

        }

        /// <summary>
        /// Reloads and resets every control for the new zone, so unsaved edits for the previous
        /// zone are discarded.
        /// </summary>
        public void ZoneChanged(object sender, EventArgs e)
        {
            ShowData();
        }

        /// <summary>
        /// Maps each radio group onto the matching setter, persists all three changes with one
        /// web.Update, then reloads the display from the stored values.
        /// </summary>
        public void SaveClick(object sender, EventArgs e)
        {
            if (Microsoft.SharePoint.SPContext.Current != null && Microsoft.SharePoint.SPContext.Current.Web != null)
            {
                SPUrlZone zone = (SPUrlZone)Enum.Parse(typeof(SPUrlZone), ddlZone.SelectedValue);
                SPWeb web = Microsoft.SharePoint.SPContext.Current.Web;

                if (rbOverride.Checked)
                {
                    // Override with an empty text box stores an empty string, which has the same
                    // effect as Disable.
                    GoogleAnalyticsLoader.SetTrackerCode(web, zone, tbWebTrackerCode.Text);
                }
                else if (rbDisable.Checked)
                {
                    GoogleAnalyticsLoader.SetTrackerCode(web, zone, string.Empty);
                }
                else if (rbInherit.Checked)
                {
                    GoogleAnalyticsLoader.SetTrackerCode(web, zone, null);
                }

                if (rbTADisabled.Checked)
                {
                    GoogleAnalyticsLoader.SetTrackAuthenticated(web, zone, false);
                }
                else if (rbTAEnabled.Checked)
                {
                    GoogleAnalyticsLoader.SetTrackAuthenticated(web, zone, true);
                }
                else
                {
                    // Reached for Inherit and also when no button in the group is checked; both
                    // remove the key.
                    GoogleAnalyticsLoader.SetTrackAuthenticated(web, zone, null);
                }

                if (rbTEDisabled.Checked)
                {
                    GoogleAnalyticsLoader.SetTrackEditMode(web, zone, false);
                }
                else if (rbTEEnabled.Checked)
                {
                    GoogleAnalyticsLoader.SetTrackEditMode(web, zone, true);
                }
                else
                {
                    GoogleAnalyticsLoader.SetTrackEditMode(web, zone, null);
                }

                // The setters only changed AllProperties in memory; without this call nothing is
                // saved.
                web.Update();
                this.lblStatus.Text = "Saved...";
                ShowData();

            }
        }
    }

}
