// Stand-in for the MOSS Publishing scheduling field control and the schedule control it holds.
using System.Web.UI;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint.Publishing.WebControls
{
    public class PublishingScheduleFieldControl : BaseFieldControl
    {
        protected override void CreateChildControls()
        {
            Controls.Add(new PublishingScheduleControl());
        }
    }

    public class PublishingScheduleControl : Control
    {
        public bool UseAsEndDate { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<span>" + (UseAsEndDate ? "End date" : "Start date") + "</span>");
        }
    }
}
