using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using System.Web.UI.WebControls;

namespace Weltevik.Wss3.FieldContentPanelSolution {
    /// <summary>
    /// Provides content panel that shows/hides content depending on presence of field value in the SPContext.Current.ListItem.
    /// </summary>
    public class FieldContentPanel : System.Web.UI.WebControls.Panel {
        /// <summary>
        /// Defaults to true, so the panel shows in edit and new forms unless this is set to false.
        /// </summary>
        private bool _AlwaysShowInEditMode = true;

        private string fieldName;
        /// <summary>
        /// Gets/sets name of the field that should contain something in order content could be shown. If content is shown or hidden depends on presence of field and AlwaysShowInEditMode property
        /// </summary>
        public string FieldName {
            get { return fieldName; }
            set { fieldName = value; }
        }

        /// <summary>
        /// Gets/sets if content should be shown in any non-display modes (edit, create).
        /// </summary>
        public bool AlwaysShowInEditMode {
            get {
                return _AlwaysShowInEditMode;
            }
            set {
                _AlwaysShowInEditMode = value;
            }
        }

        /// <summary>
        /// Checks if field has value. Returns true if field value considered empty. Otherwise false. Should be overriden to provide strict logic checking.
        /// </summary>
        /// <param name="field">SPField object</param>
        /// <param name="fieldvalue">Value of the SPListItem[field.Id] storage</param>
        /// <returns></returns>
        protected virtual bool FieldEmpty(SPField field, object fieldvalue) {
            // By default, emptiness is decided by EmptyFieldValueHelper.
            return EmptyFieldValueHelper.FieldEmpty(field, fieldvalue);
        }

        /// <summary>
        /// Should be overriden to provide additional logic to check.
        /// </summary>
        protected virtual bool HideAllowed {
            get {
                //don't hide, if below check passed. We are checking now only for SPControlModes that hide all markup in them
                if (SPContext.Current.FormContext != null && SPContext.Current.FormContext.FormMode != SPControlMode.Display) {
                    if (AlwaysShowInEditMode) return false;
                }
                return true;
            }
        }

        protected override void CreateChildControls() {
            //check if all needed properties are filled
            if (SPContext.Current != null && SPContext.Current.ListItem != null && !string.IsNullOrEmpty(FieldName)) {

                //find field in the collection (the lookup throws when the list has no such field)
                SPField field = null;
                try {
                    field = SPContext.Current.ListItem.Fields.GetFieldByInternalName(FieldName);
                } catch (System.ArgumentException) {
                }

                // A missing context, list item, field name or field leaves the panel shown. Only
                // an existing empty field can hide it.
                if (field != null) {
                    //if field exists, check if it's has any value
                    var fieldvalue = SPContext.Current.ListItem[field.Id];

                    // HideAllowed is checked only when the field is empty.
                    if (FieldEmpty(field, fieldvalue) && HideAllowed) {
                        //clear child controls
                        this.Controls.Clear();
                        // Returning here skips base.CreateChildControls, so the declared children
                        // stay removed.
                        return;
                    }
                }
            }
            base.CreateChildControls();
        }
    }
}
