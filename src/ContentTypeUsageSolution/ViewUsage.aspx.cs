/*
 * Looks up the content type named by the request's "ctype" value in the current site and lists
 * where it is used by binding its usages to the repeater.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using System.Web;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;

namespace ContentTypeUsageSolution
{
    public partial class ViewUsage : LayoutsPageBase
    {
        protected Repeater Repeater1;

        protected override void OnLoad(EventArgs e)
        {
            
        }

        protected override void CreateChildControls()
        {
            // The HttpRequest indexer searches the query string, form, cookies and server
            // variables for "ctype".
            string ctypeid = HttpContext.Current.Request["ctype"];
            SPContentTypeId contentTypeId = new SPContentTypeId(ctypeid);
            // Only the current web's content types collection is searched.
            SPContentType cts = SPContext.Current.Web.ContentTypes[contentTypeId];


            IList<SPContentTypeUsage> usages =
    SPContentTypeUsage.GetUsages(cts);

            // Binding happens here rather than in OnLoad, which is empty.
            Repeater1.DataSource = usages;
            Repeater1.DataBind();

            base.CreateChildControls();
        }
    }
}
