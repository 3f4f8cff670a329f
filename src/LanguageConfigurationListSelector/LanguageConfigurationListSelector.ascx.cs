using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;

namespace LanguageConfigurationListSelector
{
	public partial class LanguageConfigurationListSelector
	{
	}
}
