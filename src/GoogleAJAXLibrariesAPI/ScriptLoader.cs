/*
 * Renders an inline script that calls google.load with Name, Version and an uncompressed option,
 * so the Google loader script must appear earlier on the page.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace GoogleAJAXLibrariesAPI {

	public class ScriptLoader : Control {

		/// <summary>This control injects a script into your page using the "google.load" method:
		/// &lt;script type="text/javascript"&gt;google.load("jquery", "1.3");.&lt;/script&gt;</summary>
		private String name, version;
		private bool uncompressed;

		public String Name {
			get { return name; }
			set { name = value; }
		}

		public String Version {
			get { return version; }
			set { version = value; }
		}

		public bool Uncompressed {
			get { return uncompressed; }
			set { uncompressed = value; }
		}

		/// <summary>
		/// Doubled braces in the format string emit the literal object braces, and the flag is
		/// lowercased because bool.ToString gives "True", not JavaScript's true.
		/// </summary>
		protected override void CreateChildControls() {
			var script = new Literal();
			Controls.Add(script);
			// Inject the script:
			script.Text = string.Format("<script type=\"text/javascript\">google.load(\"{0}\", \"{1}\",{{uncompressed:{2}}} );</script>",
					Name, Version, Uncompressed.ToString().ToLower());
			base.CreateChildControls();
		}

	}
}
