// Stand-in for the code-behind of MOSS Publishing's Create Page page (/_layouts/CreatePage.aspx, also a stand-in).
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint.Publishing.Internal.CodeBehind
{
    public class CreatePagePage : LayoutsPageBase
    {
    }
}
