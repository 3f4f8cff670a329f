/*
 * Adds a script tag to each adapted page's header, loading the SeoSlugs script file named for the
 * current culture's two-letter language code.
 */
using System.Web.UI.Adapters;
using System.Web.UI;
using System.Globalization;

namespace Weltevik.Moss2007.SeoSlugsSolution
{
	public class SeoSlugsCreatePage_Adapter : PageAdapter
	{
		protected override void CreateChildControls()
		{
			base.CreateChildControls();
			// For example, the culture en-US yields SeoSlugs.en.js.
			string includeScript = string.Format(@"<script type=""text/javascript"" src=""/_layouts/Weltevik.Moss2007.SeoSlugsSolution/SeoSlugs.{0}.js""></script>", CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
			LiteralControl lit = new LiteralControl(includeScript);
			this.Page.Header.Controls.Add(lit);
		}
	}
}
