/*
 * Field-settings editor that shows the field's Text and ErrorMessage in two text boxes and writes
 * the edited values back on save. SharePoint hands the field in through InitializeWithField, which
 * must run before CreateChildControls for the boxes to be pre-filled. On save, the property
 * setters stage the values in thread data for the field's OnAdded or OnUpdated handler to store.
 */
using System;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace RequiredCheckboxFieldTypeSolution
{
    public class RequiredCheckboxFieldControlEditor : UserControl, IFieldEditor
    {
        protected TextBox tbText;
        protected TextBox tbErrorMessage;

        private SPField Field
        {
            get;
            set;
        }

        public bool DisplayAsNewSection
        {
            get
            {
                // Puts these settings in their own section of the field settings page.
                return true;
            }
        }

        public void InitializeWithField(SPField field)
        {
            Field = field;
        }

        protected override void CreateChildControls()
        {
            // For a brand-new field no field is passed in, so the boxes are left with their
            // default content.
            if (Field != null)
            {
                RequiredCheckboxField _field = (RequiredCheckboxField)Field;
                tbText.Text = _field.Text;
                tbErrorMessage.Text = _field.ErrorMessage;
            }

            base.CreateChildControls();
        }

        public void OnSaveChange(SPField field, bool isNewField)
        {
            // Setting these properties only stages the values; they are saved later by the field's
            // OnAdded or OnUpdated on the same thread.
            RequiredCheckboxField _field = (RequiredCheckboxField)field;
            _field.Text = tbText.Text;
            _field.ErrorMessage = tbErrorMessage.Text;
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }
    }
}
