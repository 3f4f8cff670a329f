/*
 * Builds an editing panel for the variations web part. It holds a checkbox for the
 * VariationsEnabled setting and a read-only table that lists each variation label the user can
 * access, with the URL the web part would query under that label. SyncChanges copies the web
 * part's value into the checkbox, and ApplyChanges copies it back. Both methods call
 * EnsureChildControls first, so the checkbox exists before they use it.
 */
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using System.Web;

namespace VariationsEnabledContentByQueryWebPart.WebPartCode
{
    public class VariationsEnabledContentByQueryEditorPart : System.Web.UI.WebControls.WebParts.EditorPart
    {
        /// <summary>
        /// The checkbox is created in CreateChildControls and is the only state that ApplyChanges
        /// and SyncChanges share.
        /// </summary>
        private CheckBox cbVariationsEnabled = null;

        protected override void CreateChildControls()
        {
            VariationsEnabledContentByQueryWebPart webpart = WebPartToEdit as VariationsEnabledContentByQueryWebPart;
            cbVariationsEnabled = new CheckBox();
            cbVariationsEnabled.Text = "Variations enabled";
            this.Controls.Add(cbVariationsEnabled);

            Table table = new Table();
            TableHeaderRow headerRow = new TableHeaderRow();
            TableHeaderCell titleHeaderCell = new TableHeaderCell();
            titleHeaderCell.Text = "Title";
            headerRow.Cells.Add(titleHeaderCell);
            TableHeaderCell webUrlHeaderCell = new TableHeaderCell();
            webUrlHeaderCell.Text = "Variation Url";
            headerRow.Cells.Add(webUrlHeaderCell);
            table.Rows.Add(headerRow);
            // Each row shows where the web part's current WebUrl would point under that label. If
            // the URL's first segment does not name the source label, every row shows the same
            // unchanged WebUrl.
            foreach (Microsoft.SharePoint.Publishing.VariationLabel variationLabel in Microsoft.SharePoint.Publishing.Variations.Current.UserAccessibleLabels)
            {
                TableRow dataRow = new TableRow();
                TableCell titleCell = new TableCell();
                titleCell.Text = variationLabel.DisplayName;
                dataRow.Cells.Add(titleCell);
                TableCell webUrlCell = new TableCell();
                webUrlCell.Text = webpart.GetVariationLabelWebUrl(variationLabel);
                dataRow.Cells.Add(webUrlCell);
                table.Rows.Add(dataRow);
            }
            this.Controls.Add(table);

            base.CreateChildControls();
        }

        public override bool ApplyChanges()
        {
            // Forces CreateChildControls to run so that cbVariationsEnabled is not null when
            // ApplyChanges runs before the controls are built.
            this.EnsureChildControls();
            VariationsEnabledContentByQueryWebPart webpart = WebPartToEdit as VariationsEnabledContentByQueryWebPart;
            if (webpart != null)
            {
                webpart.VariationsEnabled = cbVariationsEnabled.Checked;
            }

            // Returning true tells the editor framework that the value was accepted; no input here
            // can be rejected.
            return true;
        }

        public override void SyncChanges()
        {
            this.EnsureChildControls();
            VariationsEnabledContentByQueryWebPart webpart = WebPartToEdit as VariationsEnabledContentByQueryWebPart;
            if (webpart != null)
            {
                // Runs in the opposite direction to ApplyChanges: the stored setting is shown in
                // the checkbox so the editor opens with the current value.
                cbVariationsEnabled.Checked = webpart.VariationsEnabled;
            }
            
        }
    }
}
