/*
 * Hooks into child control creation so that a field control bound to PublishingExpirationDate has
 * its first child, when that child is a PublishingScheduleControl, switched to UseAsEndDate; any
 * other control is left as the base adapter built it.
 */
using System;
using System.Web.UI.Adapters;
using System.Web.UI;
using Microsoft.SharePoint.Publishing.WebControls;
using Microsoft.SharePoint.WebControls;


namespace Weltevik.Moss2007.PublishingScheduleFieldControlAdapterSolution
{
    public class PublishingScheduleFieldControlAdapter : ControlAdapter
    {
        protected override void CreateChildControls()
        {
            // Runs first so the field control's child controls exist before Controls[0] is read.
            base.CreateChildControls();

            BaseFieldControl fieldControl = this.Control as BaseFieldControl;

            if (fieldControl != null && fieldControl.FieldName.Equals("PublishingExpirationDate"))
            {
                PublishingScheduleControl publishingScheduleControl = fieldControl.Controls[0] as PublishingScheduleControl;

                if (publishingScheduleControl != null)
                {
                    publishingScheduleControl.UseAsEndDate = true;
                }
            }
        }
    }
}
