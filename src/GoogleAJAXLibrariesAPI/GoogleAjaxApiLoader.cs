using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace GoogleAJAXLibrariesAPI {
	public class GoogleAjaxApiLoader : Control {
		
		/// <summary>This control injects the script reference for the Google Ajax API, to be used when loading other
		/// Google scripts (like Charts, Visualization, etc.). Usage:
		/// GoogleAjaxApiLoader api = new GoogleAjaxApiLoader();
		/// api.ScriptUrl = "http://www.google.com/jsapi";
		/// api.SslScriptUrl = "https://www.google.com/jsapi";
		/// phContent.Controls.Add( api );</summary>
		private String scriptUrl, sslScriptUrl;
		
		/// <summary>The URL of the script. Usually "http://www.google.com/jsapi"</summary>
		public String ScriptUrl {
			get { return scriptUrl; }
			set { scriptUrl = value; }
		}

		/// <summary>The SSL version of the script. Usually "https://www.google.com/jsapi"</summary>
		public String SslScriptUrl {
			get { return sslScriptUrl; }
			set { sslScriptUrl = value; }
		}

		protected override void CreateChildControls() {
			String scriptResource = ScriptUrl;
			// The SSL URL is used only when it is set and the request is HTTPS; otherwise
			// ScriptUrl is emitted, even on secure pages.
			if ( !String.IsNullOrEmpty( sslScriptUrl ) && Page.Request.IsSecureConnection )
				scriptResource = sslScriptUrl;
			Literal phScript = new Literal();
			Controls.Add( phScript );
			// The chosen URL is written verbatim into the src attribute, so it must already be a
			// complete, markup-ready address.
			phScript.Text = String.Format( "<script type=\"text/javascript\" src=\"{0}\"></script>", scriptResource );
			base.CreateChildControls();
		}

	}
}
