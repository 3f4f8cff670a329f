using System;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Publishing.WebControls;

namespace MultiLevelSelectField {
    /// <summary>
    /// This class provides the UserControl for retrieving the parameters for the MultiLevelSelectField.
    /// </summary>
    public class MultiLevelSelectFieldEditor : UserControl, IFieldEditor {
        protected AssetUrlSelector ausList;

        private SPField _field = null;

        private SPField Field {
            get { return _field; } 
            set { _field = value; }
        }

        public bool DisplayAsNewSection {
            get { return true; }
        }

        public void InitializeWithField(SPField field) {
            this.Field = field;
        }

        /// <summary>
        /// Creates the child controls that make up the custom field user interface.
        /// </summary>
        protected override void CreateChildControls() {
            // Populate the UI with existing data for existing fields.
            if (Field != null) {
                MultiLevelSelectField field = (MultiLevelSelectField)Field;
                ausList.AssetUrl = field.ListUrl;
            }
            base.CreateChildControls();


        }

        public void OnSaveChange(SPField field, bool isNewField) {
            // The cast throws if this editor is attached to any other field type.
            MultiLevelSelectField myField = (MultiLevelSelectField)field;

            try {
                // The using block disposes the opened web once the list URL is read.
                using (SPWeb web = SPContext.Current.Site.OpenWeb(ausList.AssetUrl)) {
                    SPList list = web.GetList(ausList.AssetUrl);
                    // Stores the list's root folder URL rather than the picked URL, so a view or
                    // item URL inside the list still saves as the list itself.
                    myField.ListUrl = list.RootFolder.ServerRelativeUrl;
                }
            } catch (Exception ex) {
                // Any failure in resolving the list, such as a bad URL or missing access, is
                // rethrown as one SPException naming the selected URL.
                throw new SPException(string.Format("Unable to update field properties. Is the list \"{0}\" valid and/or accessible?", ausList.AssetUrl), ex);
            }
        }

        protected override void OnPreRender(EventArgs e) {
            base.OnPreRender(e);
        }
    }
}
