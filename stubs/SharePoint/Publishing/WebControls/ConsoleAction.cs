// Stand-in for MOSS Publishing's editing menu actions: an action renders as a link to its NavigateUrl.
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint.Publishing.WebControls.EditingMenuActions
{
    public abstract class ConsoleAction : Control
    {
        private string navigateUrl;

        public string DisplayText { get; set; }
        public virtual SPBasePermissions UserRights { get { return SPBasePermissions.EditListItems; } }
        public virtual string NavigateUrl { get { return navigateUrl; } set { navigateUrl = value; } }

        protected override void Render(HtmlTextWriter writer)
        {
            if (NavigateUrl != null)
                writer.Write("<a href=\"" + HttpUtility.HtmlAttributeEncode(NavigateUrl) + "\">" + HttpUtility.HtmlEncode(DisplayText ?? ID) + "</a>");
        }
    }
}
