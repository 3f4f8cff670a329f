// Stand-in for SharePoint's field controls that the parts adapt: plain controls whose output shows what the adapters set.
using System;
using System.Globalization;
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode { Invalid, Display, Edit, New }

    public class BaseFieldControl : Control
    {
        private SPControlMode controlMode = SPControlMode.Display;

        public string FieldName { get; set; }
        public SPField Field { get; protected set; }
        public object ItemFieldValue { get; set; }

        public SPControlMode ControlMode
        {
            get { return controlMode; }
            set { controlMode = value; }
        }
    }

    /// <summary>Lookup field: in New/Edit a plain select for accessible users (the WSS_AccessibilityFeature cookie), else the autocomplete box.</summary>
    public class LookupField : BaseFieldControl
    {
        protected override void CreateChildControls()
        {
            HttpCookie accessibility = Context.Request.Cookies["WSS_AccessibilityFeature"];
            if (ControlMode == SPControlMode.Display)
                Controls.Add(new LiteralControl("<span></span>"));
            else if (accessibility != null && accessibility.Value == "true")
                Controls.Add(new LiteralControl("<select name=\"" + FieldName + "\"></select>"));
            else
                Controls.Add(new LiteralControl("<input type=\"text\" name=\"" + FieldName + "\" autocomplete=\"on\" />"));
        }
    }

    /// <summary>Date picker: today's date in the format of its locale.</summary>
    public class DateTimeControl : Control
    {
        private int localeId = 1033;

        public int LocaleId
        {
            get { return localeId; }
            set { localeId = value; }
        }

        protected override void CreateChildControls()
        {
            Controls.Add(new LiteralControl(string.Format("<input type=\"text\" lcid=\"{0}\" value=\"{1}\" />",
                localeId, DateTime.Today.ToString("d", new CultureInfo(localeId)))));
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>Central Administration's server picker: a select of the farm's servers, by id.</summary>
    public class ServerSelector : Control
    {
        private string currentId;

        public string CurrentId
        {
            get { return currentId ?? Context.Request.Form[UniqueID]; }
            set { currentId = value; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<select name=\"" + UniqueID + "\">");
            foreach (Microsoft.SharePoint.Administration.SPServer server in Microsoft.SharePoint.Administration.SPFarm.Local.Servers)
            {
                string id = server.Id.ToString();
                writer.Write("<option value=\"" + id + "\"" + (id == CurrentId ? " selected=\"selected\"" : "") + ">" + HttpUtility.HtmlEncode(server.Name) + "</option>");
            }
            writer.Write("</select>");
        }
    }
}
