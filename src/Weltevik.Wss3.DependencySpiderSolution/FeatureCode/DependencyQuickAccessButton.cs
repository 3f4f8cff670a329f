/*
 * Adds an editing-menu action that opens the dependency report page in a new browser window for
 * the page being viewed, passing the current file's server-relative URL as ItemUrl.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Publishing.WebControls.EditingMenuActions;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using HtmlAgilityPack;
using System.IO;

using System.Security.Permissions;

namespace Weltevik.Wss3.DependencySpiderSolution.FeatureCode
{
    public class DependencyQuickAccessButton : ConsoleAction
    {
        /// <summary>
        /// Requires no specific permission bits for this action.
        /// </summary>
        public override SPBasePermissions UserRights => SPBasePermissions.EmptyMask;

        public override string NavigateUrl
        {
            get
            {
                // Returns null when the context has no web, list item or file, since there is then
                // no file to report on.
                if (SPContext.Current == null || SPContext.Current.Web == null || SPContext.Current.ListItem == null || SPContext.Current.ListItem.File==null)
                    return null;

                // URL-encodes the file path inside the query, so /Pages/x.aspx becomes
                // %2fPages%2fx.aspx.
                return string.Format("javascript: window.open('{0}');",
                    SPUrlUtility.CombineUrl(SPContext.Current.Web.ServerRelativeUrl, "/_layouts/Weltevik.Wss3.DependencySpiderSolution/PageDependencies.aspx?ItemUrl=" + HttpUtility.UrlEncode(SPContext.Current.ListItem.File.ServerRelativeUrl)));
            }
            set
            {
                // Stores set values on the base, but the getter above never returns them and
                // builds its own URL instead.
                base.NavigateUrl = value;
            }
        }
    }
}
