/*
 * The error page target. It shows the server-relative URL of the current web and sets the response
 * status to 500, so the transfer still reports a failure.
 */
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Weltevik.Moss2007.CustomErrorPageSolution
{
    public partial class GenericCustomErrorPage : UnsecuredLayoutsPageBase
    {
        protected Literal litMainContent;

        protected override void CreateChildControls()
        {
            litMainContent.Text = String.Format("An error has occured on SubWeb \"{0}\"", SPContext.Current.Web.ServerRelativeUrl);

            base.CreateChildControls();
            // Set the error page status code back to 500.
            Response.StatusCode = 500;
        }
    }
}
