/*
 * Describes a SharePoint web by optional criteria and tests a web against them in Match. A
 * nullable field that has a value, or a non-empty string, marks a criterion as set; each set
 * criterion is checked and recorded as a pass or a fail. Match is true only when at least one set
 * criterion passed and none failed, so an instance with no criteria matches nothing. Current and
 * CurrentHierarchy are checked only when a context web is available, and the navigation flags only
 * for publishing webs.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Publishing;

namespace LanguageConfigurationSolution.LanguageSwitch
{
    public class SuppressWeb : WebControl
    {
        /// <summary>
        /// Null means the criterion is not set; the bool, enum and int getters read .Value, so
        /// reading an unset one throws InvalidOperationException.
        /// </summary>
        private bool? _AllowAnonymousAccess;
        private System.Web.Configuration.AuthenticationMode? _AuthenticationMode;
        private int? _LocaleId;
        private bool? _IsPublishingWeb;
        private bool? _IncludeInCurrentNavigation;
        private bool? _IncludeInGlobalNavigation;
        private bool? _Current;
        private bool? _CurrentHierarchy;

        private string _Name;
        private string _Title;
        private string _ServerRelativeUrl;
        private string _Url;
        private string _Locale;

        public string Name { get { return _Name; } set { _Name = value; } }
        public string Title { get { return _Title; } set { _Title = value; } }
        public string ServerRelativeUrl { get { return _ServerRelativeUrl; } set { _ServerRelativeUrl = value; } }
        public string Url { get { return _Url; } set { _Url = value; } }
        public string Locale { get { return _Locale; } set { _Locale = value; } }

        public bool AllowAnonymousAccess { get { return _AllowAnonymousAccess.Value; } set { _AllowAnonymousAccess = value; } }
        public System.Web.Configuration.AuthenticationMode AuthenticationMode { get { return _AuthenticationMode.Value; } set { _AuthenticationMode = value; } }
        public int LocaleId { get { return _LocaleId.Value; } set { _LocaleId = value; } }
        public bool IsPublishingWeb { get { return _IsPublishingWeb.Value; } set { _IsPublishingWeb = value; } }
        public bool IncludeInCurrentNavigation { get { return _IncludeInCurrentNavigation.Value; } set { _IncludeInCurrentNavigation = value; } }
        public bool IncludeInGlobalNavigation { get { return _IncludeInGlobalNavigation.Value; } set { _IncludeInGlobalNavigation = value; } }
        public bool Current { get { return _Current.Value; } set { _Current = value; } }
        public bool CurrentHierarchy { get { return _CurrentHierarchy.Value; } set { _CurrentHierarchy = value; } }


        public bool Match(SPWeb web)
        {

            // match records any passing check and nomatch any failing one; with Name "en" matching
            // and Locale "de-DE" not, the result is false.
            bool nomatch = false;
            bool match = false;

            if (!string.IsNullOrEmpty(Name))
            {
                // String criteria compare case-insensitively, so "EN" matches a web named "en".
                if (string.Compare(this.Name, web.Name, true) == 0) match = true;
                else nomatch = true;
            }
            if (!string.IsNullOrEmpty(Url))
            {
                if (string.Compare(this.Url, web.Url, true) == 0) match = true; 
                else nomatch = true;
            }
            if (!string.IsNullOrEmpty(ServerRelativeUrl))
            {
                if (string.Compare(this.ServerRelativeUrl, web.ServerRelativeUrl, true) == 0) match = true; 
                else nomatch = true;
            }
            if (!string.IsNullOrEmpty(Locale))
            {
                // Compared with the culture name such as "en-US", while LocaleId below is compared
                // with the numeric LCID such as 1033.
                if (string.Compare(this.Locale, web.Locale.Name, true) == 0) match = true;
                else nomatch = true;
            }
            if (this._AllowAnonymousAccess.HasValue)
            {
                if (web.AllowAnonymousAccess == this._AllowAnonymousAccess.Value) match = true;
                else nomatch = true;
            }
            if (this._AuthenticationMode.HasValue)
            {
                if (web.AuthenticationMode == this._AuthenticationMode.Value) match = true;
                else nomatch = true;
            }

            if (this._LocaleId.HasValue)
            {
                if (web.Locale.LCID == this._LocaleId.Value) match = true;
                else nomatch = true;
            }

            //Validation that only make sense when we also have a HTTP Context
            if (SPContext.Current != null && SPContext.Current.Web != null)
            {
                if (this._Current.HasValue)
                {
                    // Current true requires the web to be the context web, and Current false
                    // requires any other web.
                    if (web.ID.Equals(SPContext.Current.Web.ID) == this._Current.Value) match = true;
                    else nomatch = true;
                }
                if (this._CurrentHierarchy.HasValue)
                {
                    // Walks from the context web up through ParentWeb until it is null;
                    // inHierarchy becomes true when the web is the context web or one of its
                    // ancestors, so for context /a/b the web /a is in the hierarchy.
                    SPWeb currentWeb = SPContext.Current.Web;
                    bool inHierarchy = false;
                    while (currentWeb != null)
                    {
                        if (web.ID.Equals(currentWeb.ID)) inHierarchy = true;
                        currentWeb = currentWeb.ParentWeb;
                    }
                    if (inHierarchy == this._CurrentHierarchy.Value) match = true;
                    else nomatch = true;

                }

            }

            // In the publishing branch IsPublishingWeb true passes and false fails, and the
            // navigation flags are compared with the publishing web; in the other branch
            // IsPublishingWeb false passes, true fails, and the navigation flags are not tested.
            if (PublishingWeb.IsPublishingWeb(web))
            {
                if (this._IsPublishingWeb.HasValue)
                {
                    if (this._IsPublishingWeb.Value) match = true;
                    else nomatch = true;
                }
                PublishingWeb pWeb = PublishingWeb.GetPublishingWeb(web);
                if (this._IncludeInCurrentNavigation.HasValue)
                {
                    if (this._IncludeInCurrentNavigation.Value == pWeb.IncludeInCurrentNavigation) match = true;
                    else nomatch = true;
                }
                if (this._IncludeInGlobalNavigation.HasValue)
                {
                    if (this._IncludeInGlobalNavigation.Value == pWeb.IncludeInGlobalNavigation) match = true;
                    else nomatch = true;
                }
            }
            else
            {
                //we evaluate that this site has to have some property defined.
                if (this._IsPublishingWeb.HasValue && this._IsPublishingWeb.Value == false) match = true;
                else if (this._IsPublishingWeb.HasValue) nomatch = true;

            }
    
            if (match && !nomatch) return true;
            else return false;

        }
    }
}
