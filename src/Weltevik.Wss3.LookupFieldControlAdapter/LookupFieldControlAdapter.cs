/*
 * Makes a LookupField in any mode other than Display build its child controls as though the
 * WSS_AccessibilityFeature request cookie were "true". It sets the cookie only around
 * base.CreateChildControls and then puts back what was there before. Display mode, and controls
 * that are not a LookupField, go straight to the base behaviour.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.Adapters;
using Microsoft.SharePoint.WebControls;

namespace Weltevik.Wss3.LookupFieldControlAdapter {
	public class LookupFieldControlAdapter : ControlAdapter {
		public LookupField FieldControl {
			get { return Control as LookupField; }
		}

		protected override void CreateChildControls() {
			if (FieldControl == null)
				base.CreateChildControls();
			else if (FieldControl.ControlMode != SPControlMode.Display) {
				// spoof the accessibility details
				HttpCookie wss3_accessibilitycookie=HttpContext.Current.Request.Cookies["WSS_AccessibilityFeature"];
				// Without the cookie, one is added and then removed in finally, so the request has
				// no cookie again even if building the children throws.
				if(wss3_accessibilitycookie == null) {
					try {
						wss3_accessibilitycookie=new HttpCookie("WSS_AccessibilityFeature");
						wss3_accessibilitycookie.Value = "true";
						HttpContext.Current.Request.Cookies.Add(wss3_accessibilitycookie);
						base.CreateChildControls();
					} finally {
						HttpContext.Current.Request.Cookies.Remove("WSS_AccessibilityFeature");
					}
				} else {
					// Only a "false" value is flipped and then restored; any other existing value
					// is left as it is.
					if(wss3_accessibilitycookie.Value == "false") {
						try {
							wss3_accessibilitycookie.Value = "true";
							base.CreateChildControls();
						} finally {
							wss3_accessibilitycookie.Value = "false";
						}
					} else {
						base.CreateChildControls();
					}
				}
			} else
				base.CreateChildControls();
		}
	}
}
