/*
 * A web part that throws an exception during prerender in display mode. The unhandled exception
 * reaches the application Error event. In other form modes, the part renders normally.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;

namespace Weltevik.Moss2007.CustomErrorPageSolution
{
    public class ThrowExceptionWebPart : WebPart
    {
        protected override void OnPreRender(EventArgs e)
        {
            if (SPContext.Current != null && SPContext.Current.FormContext.FormMode == Microsoft.SharePoint.WebControls.SPControlMode.Display)
            {
                throw new Exception(GetType().Name);
            }

            base.OnPreRender(e);
        }
    }
}
