/*
 * Rewrites a control's rendered HTML so that every absolute http or https URL in an href or src
 * attribute loses its scheme and host. The output is captured in memory, edited with one regex and
 * then written to the real writer.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.Adapters;
using System.Web.Caching;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Permissions;
using System.Security;
using System.Security.Policy;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace CewpUriRewriter
{
    public class CewpRelativeUrlControlAdapter : ControlAdapter
    {
        protected override void Render(HtmlTextWriter writer)
        {
            // get control as text
            StringBuilder builder = new StringBuilder();
            HtmlTextWriter stringWriter = new HtmlTextWriter(new StringWriter(builder));
            base.Render(stringWriter);

            // find absolute urls within output and replace with relative equivalent
            Regex regex = new Regex("((?:href|src)=\")https?://[^/]+([^\"]+\")");
            string html = regex.Replace(builder.ToString(), "$1$2");

            // write new control output
            writer.Write(html);
        }
    }
}
