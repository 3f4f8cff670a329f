/*
 * Lets a user choose how the current web handles errors. Inherit removes the property, Disabled
 * stores an empty string, and Enabled stores the text box URL. ShowData reads the value
 * non-recursively, so it reflects only this web's own setting, never an inherited one.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls;

namespace Weltevik.Moss2007.CustomErrorPageSolution
{
    public partial class ManageCustomErrorPage : LayoutsPageBase
    {
        protected RadioButtonList rblOptions;
        protected TextBox tbErrorPageUrl;

        protected override void OnLoad(EventArgs e)
        {
            // Loads stored values only on the first request, so selections posted back are not
            // overwritten before the event handlers run.
            if (!IsPostBack && SPContext.Current != null && SPContext.Current.Site != null)
            {
                ShowData();
            }

            base.OnLoad(e);
        }

        public void ShowData()
        {
            string url = CustomErrorPageHelper.GetCustomErrorPageUrl(SPContext.Current.Web, false);

            if (url == null)
            {
                tbErrorPageUrl.Visible = false;

                // If no item has this value, FindByValue gives null, IndexOf returns -1, and the
                // selection is cleared.
                rblOptions.SelectedIndex = rblOptions.Items.IndexOf(rblOptions.Items.FindByValue("Inherit"));
            }
            else if (url == String.Empty)
            {
                tbErrorPageUrl.Visible = false;

                rblOptions.SelectedIndex = rblOptions.Items.IndexOf(rblOptions.Items.FindByValue("Disabled"));
            }
            else
            {
                tbErrorPageUrl.Visible = true;

                rblOptions.SelectedIndex = rblOptions.Items.IndexOf(rblOptions.Items.FindByValue("Enabled"));
                tbErrorPageUrl.Text = url;
            }
        }

        protected void rblOptions_OnSelectedIndexChanged(object sender, EventArgs e)
        {
            // The URL box is only relevant for "Enabled", so it is hidden for the other choices.
            if (rblOptions.SelectedValue == "Enabled")
            {
                tbErrorPageUrl.Visible = true;
            }
            else
            {
                tbErrorPageUrl.Visible = false;
            }
        }

        public void btnSave_Click(object sender, EventArgs e)
        {
            // If nothing is selected, no case matches and nothing is saved.
            switch (rblOptions.SelectedValue)
            {
                case "Inherit" :
                    CustomErrorPageHelper.SetCustomErrorPageUrl(SPContext.Current.Web, null);
                    break;
                case "Enabled" :
                    // Saving "Enabled" with an empty box stores an empty string, which behaves and
                    // redisplays as "Disabled".
                    CustomErrorPageHelper.SetCustomErrorPageUrl(SPContext.Current.Web, tbErrorPageUrl.Text);
                    break;
                case "Disabled" :
                    CustomErrorPageHelper.SetCustomErrorPageUrl(SPContext.Current.Web, String.Empty);
                    break;
            }

            // Rereads the stored value so the controls show what was actually saved.
            ShowData();
        }
    }
}
