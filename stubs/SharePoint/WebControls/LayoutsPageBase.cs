// Stand-in for SharePoint's base classes of the pages under /_layouts/ and /_admin/.
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    public class UnsecuredLayoutsPageBase : Page
    {
        /// <summary>The site collection and web of the request.</summary>
        protected new SPSite Site { get { return SPContext.Current.Site; } }
        protected SPWeb Web { get { return SPContext.Current.Web; } }
    }

    public class LayoutsPageBase : UnsecuredLayoutsPageBase
    {
        /// <summary>The rights a user needs for the page; the stand-in checks none.</summary>
        protected virtual SPBasePermissions RightsRequired
        {
            get { return SPBasePermissions.ViewPages; }
        }
    }
}

namespace Microsoft.SharePoint
{
    [System.Flags]
    public enum SPBasePermissions : long
    {
        EmptyMask = 0, ViewListItems = 0x1, AddListItems = 0x2, EditListItems = 0x4, DeleteListItems = 0x8, ApproveItems = 0x10,
        OpenItems = 0x20, ViewVersions = 0x40, ViewFormPages = 0x1000, ManageLists = 0x800, ViewPages = 0x20000
    }
}

namespace Microsoft.SharePoint.ApplicationPages
{
    /// <summary>
    /// Checks nothing here; SharePoint's page requires a farm administrator.
    /// </summary>
    public class GlobalAdminPageBase : Microsoft.SharePoint.WebControls.UnsecuredLayoutsPageBase
    {
    }
}
