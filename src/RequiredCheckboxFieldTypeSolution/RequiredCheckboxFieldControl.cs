/*
 * Renders the field as a checkbox labelled with the field's Text, plus a server-side validator
 * that fails while the box is unchecked. Display mode with an existing value adds no child
 * controls. The control never reports a value: the Value getter returns null, and the setter only
 * builds the child controls.
 */
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace RequiredCheckboxFieldTypeSolution
{
    public class RequiredCheckboxFieldControl : BaseFieldControl
    {
        private CheckBox cb;

        public override string DisplayTemplateName
        {
            get
            {
                return "WeltevikMastWss3TemplatesRequiredCheckboxControlDisplay";
            }
        }

        public override object Value
        {
            get
            {
                EnsureChildControls();

                return null;
            }

            set
            {
                EnsureChildControls();
            }
        }

        protected override void CreateChildControls()
        {
            // Without a bound field there is nothing to read Text or ErrorMessage from, so no
            // controls are built.
            if (Field == null)
                return;

            base.CreateChildControls();

            if (ControlMode == SPControlMode.Display && ItemFieldValue != null)
            {
                string str = (string)ItemFieldValue;
            }
            else
            {
                // The cast throws if the bound field is not a RequiredCheckboxField.
                RequiredCheckboxField _field = (RequiredCheckboxField)Field;

                cb = new System.Web.UI.WebControls.CheckBox();
                cb.ID = "Checkbox";
                cb.Text = _field.Text;

                Controls.Add(cb);
                Controls.Add(new LiteralControl("<br/>"));

                // No ControlToValidate is set, so validation depends only on the checkbox state
                // read in cv_ServerValidate.
                CustomValidator cv = new CustomValidator();
                cv.CssClass = "ms-formvalidation";
                cv.ErrorMessage = _field.ErrorMessage;
                cv.ServerValidate += new ServerValidateEventHandler(cv_ServerValidate);
                Controls.Add(cv);
            }
        }

        private void cv_ServerValidate(object source, ServerValidateEventArgs args)
        {
            EnsureChildControls();

            // Fails only when the checkbox exists and is unchecked; if the checkbox was never
            // built, as in display mode, validation passes.
            if ((this.cb != null) && (!this.cb.Checked))
            {
                args.IsValid = false;
                return;
            }

            args.IsValid = true;
        }
    }

}
