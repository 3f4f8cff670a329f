using System;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;

using Microsoft.SharePoint.WebPartPages;

namespace XSLTListitemWebPart {
	/// <summary>
	/// Default editor part for the _layouts/webeditors/AssetUrlSelectorEditorPartControl.ascx control.  This control is not directly used by the
	/// AssetUrlSelector class although it is part of the framework.
	/// </summary>
	/// <remarks>
	/// <para>SharePoint WebParts separate the serialized data store properties from the custom properties which control the UI and other behaviours.  You must add an
	/// EditorPart to your webpart to set the editable custom properties if you require <b>any</b> of these at runtime.  (Yes, there are properties in our sample WebPart which
	/// will be changeable merely from a runtime switch but this choice generally makes sense in light of the overall UI).</para>
	/// <para>The EditorPart code running under SharePoint is primarily an exercise in OO class design.  You cannot depend on member variables retaining their
	/// values between calls to CreateChildControls or SyncChanges/ApplyChanges as the instance of the EditorPart created for the lifetime of its CreateChildControls
	/// method will be discarded and a new one (possibly of a subclass) created for the member functions which handle changes applied in the UI.
	/// </para>
	/// </remarks>
	public class AssetUrlSelectorEditorPart : EditorPart {

		/// <summary>
		/// Assigned in CreateChildControls. SyncChanges calls EnsureChildControls first so it is
		/// set there.
		/// </summary>
		private AssetUrlSelectorEditorPartControl selectorcontrol;

		#region EditorPart properties

		private string _AssetUrlProperty;
		public string AssetUrlProperty { get { return _AssetUrlProperty; } set { _AssetUrlProperty = value; } }

		/// <summary>
		/// A null option leaves the selector's own default; only options with a value are copied in
		/// CreateChildControls.
		/// </summary>
		private bool? _AllowExternalUrls;
		public bool? AllowExternalUrls { get { return _AllowExternalUrls; } set { _AllowExternalUrls = value; } }
		private bool? _UseImageAssetPicker;
		public bool? UseImageAssetPicker { get { return _UseImageAssetPicker; } set { _UseImageAssetPicker = value; } }
		private bool? _AssetPickerButtonVisible;
		public bool? AssetPickerButtonVisible { get { return _AssetPickerButtonVisible; } set { _AssetPickerButtonVisible = value; } }
		private string _PickerButtonText;
		public string PickerButtonText { get { return _PickerButtonText; } set { _PickerButtonText = value; } }
		private string _LabelText;
		public string LabelText { get { return _LabelText; } set { _LabelText = value; } }
		private string _ToolTipText;
		public string ToolTipText { get { return _ToolTipText; } set { _ToolTipText = value; } }

		#endregion

		/// <summary>
		/// Since you don't retain access to the original instance, you need the intermediary protected property to make your change to the actual web part
		/// came from.  If you forget then your code won't work and you may even get runtime exceptions .. "best see and avoid" kind of code.
		/// </summary>
		protected string AssetUrl {
			get {
				// Reads the web part property named by AssetUrlProperty through reflection. An
				// unknown name throws ArgumentOutOfRangeException, and a null value stays null
				// rather than becoming an empty string.
				System.Reflection.PropertyInfo pi = WebPartToEdit.GetType().GetProperty(AssetUrlProperty);
				if (pi == null) throw new ArgumentOutOfRangeException("AssetUrlProperty");
				object o = pi.GetValue(WebPartToEdit, null);
				return (o != null) ? o.ToString() : null;
			}
			set {
				System.Reflection.PropertyInfo pi = WebPartToEdit.GetType().GetProperty(AssetUrlProperty);
				if (pi == null) throw new ArgumentOutOfRangeException("AssetUrlProperty");
				// The target property must accept a string value.
				pi.SetValue(WebPartToEdit, value, null);
			}
		}

        protected override void CreateChildControls()
        {
            // The fixed ID keeps the control's client IDs the same between requests, which the
            // posted value and its change event rely on.
            selectorcontrol = (AssetUrlSelectorEditorPartControl)Page.LoadControl("/_Layouts/XSLTListitemWebPart/AssetUrlSelectorEditorPartControl.ascx");
            selectorcontrol.Label.Text = LabelText;
            selectorcontrol.ID = "ausepc";
            selectorcontrol.AssetUrlSelector.AssetUrlChanged += new EventHandler(selector_AssetUrlChanged);

            if (AllowExternalUrls.HasValue) selectorcontrol.AssetUrlSelector.AllowExternalUrls = AllowExternalUrls.Value;
            if (UseImageAssetPicker.HasValue) selectorcontrol.AssetUrlSelector.UseImageAssetPicker = UseImageAssetPicker.Value;
            if (AssetPickerButtonVisible.HasValue) selectorcontrol.AssetUrlSelector.AssetPickerButtonVisible = AssetPickerButtonVisible.Value;
            if (PickerButtonText != null) selectorcontrol.AssetUrlSelector.PickerButtonText = PickerButtonText;
            
            // you must do this or your control will never render
            Controls.Add(selectorcontrol);
        }

        /// <summary>
        /// A picked list display form URL is replaced by the item's own URL. For example,
        /// "/sites/a/Lists/News/DispForm.aspx?ID=7&amp;Source=x" gives list URL
        /// "/sites/a/Lists/News" and item ID 7 (the text after "ID=" up to the first '&amp;').
        /// </summary>
        private void selector_AssetUrlChanged(object sender, EventArgs e)
        {
            if (selectorcontrol.AssetUrlSelector != null)
            {
                string assetUrl = selectorcontrol.AssetUrlSelector.AssetUrl;

                string pattern = "/DispForm.aspx?ID=";
                if (assetUrl != null && assetUrl.Contains(pattern))
                {
                    int index = assetUrl.IndexOf(pattern);
                    string listUrl = assetUrl.Substring(0, index);
                    int id = int.Parse(assetUrl.Substring(pattern.Length + index).Split('&')[0]);

                    try
                    {
                        using (var web = Microsoft.SharePoint.SPContext.Current.Site.OpenWeb(listUrl))
                        {
                            var list = web.GetList(listUrl);
                            var dataItem = list.GetItemById(id);
                            assetUrl = Microsoft.SharePoint.Utilities.SPUrlUtility.CombineUrl(web.ServerRelativeUrl, dataItem.Url);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate {
                            System.Diagnostics.EventLog.WriteEntry(this.GetType().FullName, ex.ToString());
                        });
                    }
                }
                // Both the selector and the web part property receive the result, so what is shown
                // matches what is stored.
                selectorcontrol.AssetUrlSelector.AssetUrl = assetUrl;
                AssetUrl = assetUrl;
            }
        }

		public override void SyncChanges() {
			EnsureChildControls();
			if (selectorcontrol.AssetUrlSelector != null) {
				// Clearing first makes an empty stored value show a blank selector instead of an
				// earlier URL.
				selectorcontrol.AssetUrlSelector.AssetUrl = null;
				if (!String.IsNullOrEmpty(AssetUrl)) {
					selectorcontrol.AssetUrlSelector.AssetUrl = AssetUrl;
				}
			}
		}

		public override bool ApplyChanges() {
			// False tells the framework nothing was applied.
			if (selectorcontrol.AssetUrlSelector != null) {
				AssetUrl = selectorcontrol.AssetUrlSelector.AssetUrl;
			} else return false;
			return true;
		}

		/// <summary>
		/// This constructor allows a different Title to be set and also passes in a property which will be set in the webpart to control the AssetUrlSelector control
		/// </summary>
		/// <param name="AssetUrlProperty">The property name on the webpart to set for the stored value of the asset URL.</param>
		/// <param name="title">The Title for the editor section.</param>
		/// <remarks>This is the ONLY constructor for use.  This differs from the standard design in that the more usual design is to have
		/// each webpart implement its own EditorPart subclass if it provides web UI ffor changing these properties.  Ours does not and
		/// instead acts as an adapter for this editor so a good deal more generic design ensues.  Note as well that you can use this
		/// approach elsewhere but bear in mind your WebPart may be more complicated.</remarks>
		public AssetUrlSelectorEditorPart(string AssetUrlProperty, string title) : base() {
			// AssetUrlProperty must name a public property on the web part being edited.
			this.AssetUrlProperty = AssetUrlProperty;
			Title = title;
		}

	}
}
