// Stand-in for SharePoint's base class of the pages under /_layouts/.
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    public class LayoutsPageBase : Page
    {
    }
}
