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

namespace Microsoft.SharePoint.Publishing.WebControls
{
    /// <summary>Rich image field: the image, with an edit link outside display mode.</summary>
    public class RichImageField : BaseFieldControl
    {
        public RichImageField() { Field = new Microsoft.SharePoint.Publishing.Fields.ImageField(); }

        public string CssClass { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write(Field.GetFieldValueAsHtml(ItemFieldValue));
            if (SPContext.Current.FormContext.FormMode != SPControlMode.Display)
                writer.Write("<a href=\"#\">Edit picture</a>");
        }
    }

    /// <summary>Rich HTML field: its HTML.</summary>
    public class RichHtmlField : BaseFieldControl
    {
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write(ItemFieldValue);
        }
    }
}

namespace Microsoft.SharePoint.Publishing.Fields
{
    /// <summary>Publishing image field: its value is the image markup.</summary>
    public class ImageField : SPField
    {
        public override string GetFieldValueAsHtml(object value)
        {
            return value == null ? "" : value.ToString();
        }
    }
}
