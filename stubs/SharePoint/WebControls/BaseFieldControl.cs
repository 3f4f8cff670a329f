// Stand-in for SharePoint's field controls that the parts adapt: plain controls whose output shows what the adapters set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode { Invalid, Display, Edit, New }

    public class BaseFieldControl : Control, INamingContainer
    {
        private SPControlMode controlMode = SPControlMode.Display;
        private SPField field;
        private object itemFieldValue;

        public string FieldName { get; set; }

        /// <summary>The field of the form's list named FieldName.</summary>
        public SPField Field
        {
            get
            {
                if (field == null && FieldName != null && SPContext.Current != null && SPContext.Current.List != null)
                    field = SPContext.Current.List.Fields.GetFieldByInternalName(FieldName);
                return field;
            }
            protected set { field = value; }
        }

        /// <summary>The field's typed value in the form's item.</summary>
        public object ItemFieldValue
        {
            get
            {
                if (itemFieldValue != null || Field == null || SPContext.Current.ListItem == null) return itemFieldValue;
                return SPContext.Current.ListItem[Field.Id];
            }
            set { itemFieldValue = value; }
        }

        public SPControlMode ControlMode
        {
            get { return controlMode; }
            set { controlMode = value; }
        }

        /// <summary>The value the control holds: what a save writes into the item.</summary>
        public virtual object Value { get; set; }

        public TemplateContainer TemplateContainer { get; private set; }
        protected virtual string DefaultTemplateName { get { return null; } }
        public virtual string DisplayTemplateName { get { return null; } }

        /// <summary>Puts in the rendering template of the mode, from the hive's CONTROLTEMPLATES.</summary>
        protected override void CreateChildControls()
        {
            TemplateContainer = new TemplateContainer();
            Controls.Add(TemplateContainer);
            ITemplate template = RenderingTemplate.Find(Page, ControlMode == SPControlMode.Display ? DisplayTemplateName : DefaultTemplateName);
            if (template != null)
                template.InstantiateIn(TemplateContainer);
        }

        /// <summary>In display mode the control renders through RenderFieldForDisplay.</summary>
        protected override void Render(HtmlTextWriter writer)
        {
            if (ControlMode == SPControlMode.Display) RenderFieldForDisplay(writer);
            else base.Render(writer);
        }

        /// <summary>The display template, as CreateChildControls put it in; without one, the field's value as HTML.</summary>
        protected virtual void RenderFieldForDisplay(HtmlTextWriter output)
        {
            if (DisplayTemplateName == null && Field != null) output.Write(Field.GetFieldValueAsHtml(ItemFieldValue));
            else base.Render(output);
        }

        /// <summary>In the Edit form, the control starts with the item's value.</summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!Page.IsPostBack && ControlMode == SPControlMode.Edit && ItemFieldValue != null)
                Value = ItemFieldValue;
        }

        public virtual void UpdateFieldValueInItem()
        {
            object value = Value;
            SPContext.Current.ListItem[Field.InternalName] = value == null || value is bool ? value : value.ToString();
        }
    }

    public class TemplateContainer : Control, INamingContainer
    {
    }

    /// <summary>A named template in an .ascx of the hive's CONTROLTEMPLATES, as SharePoint loads them all.</summary>
    [ParseChildren(true)]
    public class RenderingTemplate : Control
    {
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateContainer(typeof(TemplateContainer))]
        public ITemplate Template { get; set; }

        internal static ITemplate Find(Page page, string name)
        {
            if (name == null) return null;
            // The templates of every .ascx, read once a request.
            Dictionary<string, ITemplate> templates = (Dictionary<string, ITemplate>)page.Items[typeof(RenderingTemplate)];
            if (templates == null)
            {
                templates = new Dictionary<string, ITemplate>();
                foreach (string file in System.IO.Directory.GetFiles(page.Server.MapPath("/_controltemplates/"), "*.ascx"))
                {
                    UserControl loaded = (UserControl)page.LoadControl("/_controltemplates/" + System.IO.Path.GetFileName(file));
                    loaded.InitializeAsUserControl(page);
                    foreach (Control control in loaded.Controls)
                        if (control is RenderingTemplate && !templates.ContainsKey(control.ID))
                            templates[control.ID] = ((RenderingTemplate)control).Template;
                }
                page.Items[typeof(RenderingTemplate)] = templates;
            }
            ITemplate template;
            return templates.TryGetValue(name, out template) ? template : null;
        }
    }

    /// <summary>A text box for a plain field.</summary>
    public class TextField : BaseFieldControl
    {
        private TextBox box;

        protected override void CreateChildControls()
        {
            if (ControlMode == SPControlMode.Display)
            {
                Controls.Add(new LiteralControl(HttpUtility.HtmlEncode(Convert.ToString(ItemFieldValue))));
                return;
            }
            box = new TextBox { ID = "TextField" };
            Controls.Add(box);
        }

        public override object Value
        {
            get { EnsureChildControls(); return box == null ? null : box.Text; }
            set { EnsureChildControls(); if (box != null) box.Text = Convert.ToString(value); }
        }
    }

    public interface IFieldEditor
    {
        bool DisplayAsNewSection { get; }
        void InitializeWithField(SPField field);
        void OnSaveChange(SPField field, bool isNewField);
    }

    /// <summary>The fields of the form's list, each as its field control in the form's mode, with its title.</summary>
    public class ListFieldIterator : Control, INamingContainer
    {
        protected override void CreateChildControls()
        {
            foreach (SPField field in SPContext.Current.List.Fields)
            {
                BaseFieldControl control = field.FieldRenderingControl;
                control.ControlMode = SPContext.Current.FormContext.FormMode;
                Controls.Add(new LiteralControl("<div class=\"ms-formlabel\">" + HttpUtility.HtmlEncode(field.Title) + "</div>"));
                Controls.Add(control);
            }
        }
    }

    /// <summary>Saves the form's item if the page is valid, then goes to Source or the list.</summary>
    public class SaveButton : Button
    {
        protected override void OnPreRender(EventArgs e)
        {
            Visible = SPContext.Current.FormContext.FormMode != SPControlMode.Display;
            base.OnPreRender(e);
        }

        protected override void OnClick(EventArgs e)
        {
            Page.Validate();
            if (!Page.IsValid) return;
            foreach (Control control in Parent.Controls)
                if (control is ListFieldIterator)
                    foreach (Control field in control.Controls)
                        if (field is BaseFieldControl)
                            ((BaseFieldControl)field).UpdateFieldValueInItem();
            SPContext.Current.ListItem.Update();
            Page.Response.Redirect(Page.Request.QueryString["Source"] ?? SPContext.Current.List.DefaultViewUrl, false);
        }
    }

    /// <summary>Lookup field: in New/Edit a plain select for accessible users (the WSS_AccessibilityFeature cookie), else the
    /// autocomplete box; in display the looked-up values.</summary>
    public class LookupField : BaseFieldControl
    {
        protected override void RenderFieldForDisplay(HtmlTextWriter output)
        {
            output.Write("<span>" + SPFieldLookup.ValuesAsHtml(ItemFieldValue) + "</span>");
        }

        protected override void CreateChildControls()
        {
            HttpCookie accessibility = Context.Request.Cookies["WSS_AccessibilityFeature"];
            if (ControlMode == SPControlMode.Display)
                return;
            else if (accessibility != null && accessibility.Value == "true")
                Controls.Add(new LiteralControl("<select name=\"" + FieldName + "\"></select>"));
            else
                Controls.Add(new LiteralControl("<input type=\"text\" name=\"" + FieldName + "\" autocomplete=\"on\" />"));
        }
    }

    /// <summary>Lookup field with multiple values.</summary>
    public class MultipleLookupField : LookupField
    {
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
