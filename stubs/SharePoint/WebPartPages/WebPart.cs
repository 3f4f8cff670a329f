// Stand-in for SharePoint's web parts, web part manager and zone. Mono's System.Web has WebPart but no WebPartManager,
// WebPartZone or display modes, and its WebPart.Direction throws; these plain types carry what SharePoint's did.
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>Marks a web part whose properties may be set as attributes of its markup.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SupportsAttributeMarkupAttribute : Attribute
    {
        public SupportsAttributeMarkupAttribute(bool supportsAttributeMarkup) { }
    }

    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        private ContentDirection direction = ContentDirection.NotSet;

        /// <summary>The part's key in the page's storage: stable for its ID.</summary>
        public Guid StorageKey { get { return StableId.Of("webpart/" + ID); } }
        public string ZoneID { get; set; }
        public new string Width { get; set; }
        public new string Height { get; set; }

        /// <summary>The part's own editor parts. (Mono's WebPart has no CreateEditorParts.)</summary>
        public new virtual EditorPartCollection CreateEditorParts() { return EditorPartCollection.Empty; }

        public override ContentDirection Direction
        {
            get { return direction; }
            set { direction = value; }
        }

        // Mono's WebControl.Render calls the adapter, whose Render calls this again: render the parts without it.
        protected override void Render(HtmlTextWriter writer)
        {
            RenderBeginTag(writer);
            RenderContents(writer);
            RenderEndTag(writer);
        }
    }

    /// <summary>Content Editor Web Part: its HTML content.</summary>
    public class ContentEditorWebPart : WebPart
    {
        public string Content { get; set; }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write(Content);
        }
    }

    /// <summary>Page Viewer Web Part: the linked page in a frame.</summary>
    public class PageViewerWebPart : WebPart
    {
        public string ContentLink { get; set; }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("<div class=\"UserGeneric\" style=\"height:100%\"><iframe src=\"" + HttpUtility.HtmlAttributeEncode(ContentLink) + "\"></iframe></div>");
        }
    }

    /// <summary>SharePoint's web part manager. In SharePoint it is a WebPartManager; Mono has none, so it is a plain control.</summary>
    public class SPWebPartManager : Control
    {
        // SharePoint's SPWebPartManager derives from WebPartManager, so the parts cast to it; Mono has no WebPartManager to cast from.
        public static explicit operator SPWebPartManager(WebPartManager manager)
        {
            throw new NotSupportedException("Mono's System.Web has no WebPartManager.");
        }

        public WebPartDisplayMode GetDisplayMode()
        {
            throw new NotSupportedException("Mono's System.Web has no WebPartDisplayMode.");
        }
    }

    /// <summary>Web part zone: its web parts in the zone's table.</summary>
    [ParseChildren(false)]
    public class WebPartZone : Control
    {
        public List<System.Web.UI.WebControls.WebParts.WebPart> WebParts
        {
            get
            {
                List<System.Web.UI.WebControls.WebParts.WebPart> parts = new List<System.Web.UI.WebControls.WebParts.WebPart>();
                foreach (Control control in Controls)
                    if (control is System.Web.UI.WebControls.WebParts.WebPart)
                        parts.Add((System.Web.UI.WebControls.WebParts.WebPart)control);
                return parts;
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<table class=\"ms-webpartzone\">");
            foreach (System.Web.UI.WebControls.WebParts.WebPart part in WebParts)
            {
                writer.Write("<tr><td>");
                part.RenderControl(writer);
                writer.Write("</td></tr>");
            }
            writer.Write("</table>");
        }
    }
}
