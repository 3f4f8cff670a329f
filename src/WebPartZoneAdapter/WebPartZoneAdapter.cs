/*
 * Outside page-design display modes, a SharePoint web part zone's output is replaced by just its
 * web parts, each wrapped in its own begin and end tags; in design modes the zone renders through
 * the default adapter path.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.Adapters;

namespace WebPartZoneAdapter
{
  public class WebPartZone_Adapter : ControlAdapter
  {
    protected override void Render(HtmlTextWriter writer)
    {
      bool allowPageDesign = false;
      Microsoft.SharePoint.WebPartPages.WebPartZone wpz = this.Control as Microsoft.SharePoint.WebPartPages.WebPartZone;
      if (wpz != null)
      {
        SPWebPartManager webPartManager =
        (SPWebPartManager)WebPartManager.GetCurrentWebPartManager(wpz.Page);

        // Only a display mode that permits page design, such as edit mode, keeps the zone's full
        // default rendering.
        allowPageDesign = (webPartManager.GetDisplayMode().AllowPageDesign);
      }

      if(allowPageDesign != true)
      {
        // Web parts are written in zone order, and nothing else from the base zone rendering is
        // added around them.
        foreach (System.Web.UI.WebControls.WebParts.WebPart webPart in wpz.WebParts)
        {
          //Render the webpart beginning tag (e.g. <div>)
          webPart.RenderBeginTag(writer);
          //Render the webpart content
          webPart.RenderControl(writer);
          //render the webpart end tag (e.g. </div>
          webPart.RenderEndTag(writer);
        }
      }
      else
      {
        base.Render(writer);
      }
    }
  }
}
