/*
 * Renders the adapted control unchanged, then appends a script defining MSOLayout_GetRealOffset,
 * which sums one offset property up the offsetParent chain.
 */
namespace SPWebPartManager_ControlAdapter
{
	public class SPWebPartManager_ControlAdapter : System.Web.UI.Adapters.ControlAdapter
	{
		protected override void Render(System.Web.UI.HtmlTextWriter writer)
		{
			base.Render(writer);
			// OffsetType names the property, so 'Top' reads offsetTop; the walk stops at EndParent
			// or document.body.
			writer.WriteLine("<script language=\"javascript\" type=\"text/javascript\">function MSOLayout_GetRealOffset(StartingObject, OffsetType, EndParent) { var realValue=0; if (!EndParent) EndParent=document.body; for (var currentObject=StartingObject; currentObject && currentObject !=EndParent && currentObject != document.body; currentObject=currentObject.offsetParent) { var offset = eval('currentObject.offset'+OffsetType); if (offset) realValue+=offset; } return realValue; } </script>");
		}
	}
}
