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
    }
}

namespace Microsoft.SharePoint.ApplicationPages
{
    public class GlobalAdminPageBase : Microsoft.SharePoint.WebControls.UnsecuredLayoutsPageBase
    {
    }
}
