// Stand-in for MOSS Publishing's asset picker: a text box for the URL (the browse dialog is the browser's part).
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.Publishing.WebControls
{
    public class AssetUrlSelector : Control, IPostBackDataHandler
    {
        public string AssetUrl { get; set; }
        public string DefaultOpenLocationUrl { get; set; }
        public bool UseImageAssetPicker { get; set; }
        public string PickerButtonText { get; set; }
        public bool AssetPickerButtonVisible { get; set; }
        public bool AllowExternalUrls { get; set; }

        public event EventHandler AssetUrlChanged;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.RegisterRequiresPostBack(this);
        }

        /// <summary>Whether the selector shows its own text box; without it, the picker fills the box AssetUrlClientID names.</summary>
        public bool AssetUrlTextBoxVisible { get; set; } = true;
        public string AssetUrlClientID { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            if (!AssetUrlTextBoxVisible) return;
            writer.Write("<input type=\"text\" name=\"" + UniqueID + "\" value=\"" + System.Web.HttpUtility.HtmlAttributeEncode(AssetUrl) + "\" />");
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {
            string posted = postCollection[postDataKey];
            if (posted == null || posted == AssetUrl) return false;
            AssetUrl = posted;
            return true;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
            if (AssetUrlChanged != null) AssetUrlChanged(this, EventArgs.Empty);
        }
    }
}
