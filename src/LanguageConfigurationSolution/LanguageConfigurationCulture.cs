/*
 * Renders the culture name in effect for the current request, such as "en-US", as HTML-encoded
 * literal text.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Globalization;

namespace LanguageConfigurationSolution
{
    public class LanguageCulture: Literal
    {
        public LanguageCulture()
        {
            this.Mode = LiteralMode.Encode;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            this.Text = CultureInfo.CurrentCulture.Name;
            base.Render(writer);
        }
    }
}
