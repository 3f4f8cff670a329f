// Stand-in for SharePoint's base classes of the pages under /_layouts/ and /_admin/.
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    public class UnsecuredLayoutsPageBase : Page
    {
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
