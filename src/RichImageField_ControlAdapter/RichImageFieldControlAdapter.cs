/*
 * Changes how a RichImageField renders on a display form. In that case it writes the field value's
 * HTML in place of the control's own output, adding the control's CSS class to the image tag. In
 * every other case it falls back to the default rendering.
 */
using System;
using System.Resources;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;

using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web.UI.Adapters;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.WebControls;

using Microsoft.SharePoint.Publishing.WebControls;

namespace RichImageField_ControlAdapter {
    public class RichImageFieldControlAdapter : System.Web.UI.Adapters.ControlAdapter {
        protected override void Render(HtmlTextWriter writer) {
            RichImageField ctrl = this.Control as RichImageField;
            if (ctrl != null && ctrl.ItemFieldValue != null && SPContext.Current.FormContext.FormMode == SPControlMode.Display) {
                string html = ctrl.Field.GetFieldValueAsHtml(ctrl.ItemFieldValue);
                // Each "<img " is rewritten with the class inserted. For CssClass "hero", "<img
                // src=a>" becomes "<img class="hero" src=a>".
                if (!String.IsNullOrEmpty(ctrl.CssClass))
                    html = html.Replace("<img ", "<img class=\"" + ctrl.CssClass + "\" ");
                writer.Write(html);
            }
            else
                base.Render(writer);

        }
    }
}
