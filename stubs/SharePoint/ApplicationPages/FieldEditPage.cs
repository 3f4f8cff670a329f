// Stand-in for SharePoint's column pages of a list: FldNewEx.aspx?List={id}&FieldType=<type> adds a column of a
// registered type, FldEditEx.aspx?List={id}&Field=<name> changes one; both through the type's field editor control.
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint.ApplicationPages
{
    public class FieldEditPage : LayoutsPageBase
    {
        protected TextBox DisplayName;
        protected PlaceHolder Editor;
        protected Label Status;
        private SPList list;
        private SPField field;
        private IFieldEditor fieldEditor;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            list = SPContext.Current.Web.Lists[new Guid(Request.QueryString["List"])];
            string type = Request.QueryString["FieldType"];
            field = type == null ? list.Fields.GetFieldByInternalName(Request.QueryString["Field"]) : list.Fields.CreateNewField(type, type);
            Control control = LoadControl(field.FieldTypeDefinition.FieldEditorUserControl);
            control.ID = "FieldEditor";
            fieldEditor = (IFieldEditor)control;
            fieldEditor.InitializeWithField(type == null ? field : null);
            Editor.Controls.Add(control);
        }

        protected void Save_Click(object sender, EventArgs e)
        {
            try
            {
                bool isNew = Request.QueryString["FieldType"] != null;
                if (DisplayName.Text.Length > 0) field.Title = DisplayName.Text;
                fieldEditor.OnSaveChange(field, isNew);
                if (isNew) list.Fields.Add(field);
                else field.Update();
                Status.Text = "Saved.";
            }
            catch (SPException ex)
            {
                Status.Text = System.Web.HttpUtility.HtmlEncode(ex.Message);
            }
        }
    }
}
