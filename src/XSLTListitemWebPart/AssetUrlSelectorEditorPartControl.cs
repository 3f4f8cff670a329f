using System;
using System.Web.UI;
using Microsoft.SharePoint.Publishing.WebControls;
using System.Web.UI.WebControls;

namespace XSLTListitemWebPart
{
    public class AssetUrlSelectorEditorPartControl : UserControl
    {
        protected AssetUrlSelector Selector;

        protected Label HeaderLabel;

        /// <summary>
        /// Assetselector control used for editing the part.
        /// </summary>
        public AssetUrlSelector AssetUrlSelector
        {
            get
            {
                // Child controls are created before the field is returned, so these getters can be
                // read before the normal control lifecycle has built them.
                this.EnsureChildControls();
                return Selector;
            }
        }

        /// <summary>
        /// Label used for editing the part.
        /// </summary>
        public Label Label
        {
            get
            {
                this.EnsureChildControls();
                return HeaderLabel;
            }
        }

        /// <summary>
        /// On loading the user control.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }
    }
}
