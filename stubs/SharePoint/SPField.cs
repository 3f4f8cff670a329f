// Stand-in for SharePoint's field: how its value shows as HTML.
using System.Web;

namespace Microsoft.SharePoint
{
    public class SPField
    {
        public virtual string GetFieldValueAsHtml(object value)
        {
            return value == null ? "" : HttpUtility.HtmlEncode(value.ToString());
        }
    }
}
