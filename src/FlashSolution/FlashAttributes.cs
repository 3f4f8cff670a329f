/*
 * Holds every setting for one embedded Flash movie as public fields, so a web part can keep the
 * whole set in one object and hand that object to a rendering control in a single assignment. Text
 * settings (size, movie, id, name, colour, base path) start as null, apart from the version. Each
 * choice setting uses one of the nested enums and starts at its Default member. Every enum member
 * carries a StringValueAttribute naming its text form, and each Default member is tagged with null
 * rather than text. The flashvars dictionary is created with the object and is never replaced, so
 * callers fill or clear it in place.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace FlashSolution{
    public class FlashAttributes{

        /// <summary>
        /// width and height have no initializer, so they start as null like the other unset text
        /// settings.
        /// </summary>
        public string width;

        public string height;

        /// <summary>
        /// The only setting with a non-null starting value, so a minimum version is set even when
        /// nobody edits it.
        /// </summary>
        public string version = "6.0.29.0";
        
        public string movie = null;
        
        public string id = null;

        public string name = null;
        
        public enumBoolean swliveconnect = enumBoolean.Default;
        
        public enumBoolean play = enumBoolean.Default;
        
        public enumBoolean loop = enumBoolean.Default;
        
        public enumBoolean menu = enumBoolean.Default;
        
        public enumQuality quality = enumQuality.Default;
        
        public enumScale scale = enumScale.Default;

        public enumAlign align = enumAlign.Default;

        public enumSAlign salign = enumSAlign.Default;

        public enumWMode wmode = enumWMode.Default;
        
        public string bgcolor = null;
        
        public string basepath = null;
        
        /// <summary>
        /// Created here and only ever filled or cleared in place; a later duplicate key replaces
        /// the earlier value.
        /// </summary>
        public Dictionary <string, string> flashvars = new Dictionary<string, string>() ;

        public enumBoolean devicefont = enumBoolean.Default;

        public enumAllowScriptAccess allowscriptaccess = enumAllowScriptAccess.Default;

        public enumBoolean seamlesstabbing = enumBoolean.Default;

        public enumBoolean allowfullscreen = enumBoolean.Default;

        public enumNetworking allownetworking = enumNetworking.Default;


        /// <summary>
        /// Extra text sizes kept apart from width and height, so both pairs can be set on their
        /// own.
        /// </summary>
        public string sHeight = null;

        public string sWidth = null;
        
        /// <summary>
        /// Default is first in each enum, so it has the underlying value 0 and is also what an
        /// unassigned enum field holds.
        /// </summary>
        public enum enumBoolean{
            [StringValueAttribute(null)]
            Default,
            [StringValueAttribute("True")]
            True,
            [StringValueAttribute("False")]
            False
        }

        public enum enumQuality
        {
            [StringValueAttribute(null)]
            Default,
            [StringValueAttribute("Low")]
            Low,
            [StringValueAttribute("AutoLow")]
            Autolow,
            [StringValueAttribute("AutoHigh")]
            Autohigh,
            [StringValueAttribute("Medium")]
            Medium,
            [StringValueAttribute("High")]
            High,
            [StringValueAttribute("Best")]
            Best
        }

        public enum enumScale
        {
            [StringValueAttribute(null)]
            Default,
            [StringValueAttribute("ShowAll")]
            ShowAll,
            [StringValueAttribute("NoBorder")]
            NoBorder,
            [StringValueAttribute("ExactFit")]
            ExactFit,
            /// <summary>
            /// The tags keep their own casing per enum, as here and in "sameDomain" or "left", so a
            /// new member must copy the exact text form.
            /// </summary>
            [StringValueAttribute("noscale")]
            NoScale
        }

        public enum enumAlign
        {
            [StringValueAttribute(null)]
            Default,
            [StringValueAttribute("left")]
            Left,
            [StringValueAttribute("top")]
            Top,
            [StringValueAttribute("right")]
            Right,
            [StringValueAttribute("bottom")]
            Bottom,
            [StringValueAttribute("middle")]
            Middle
        }

        public enum enumSAlign
        {
            [StringValueAttribute(null)]
            Default,
            /// <summary>
            /// Single letters stand for one side and pairs for corners, such as "TL" for TopLeft.
            /// </summary>
            [StringValueAttribute("L")]
            Left,
            [StringValueAttribute("T")]
            Top,
            [StringValueAttribute("R")]
            Right,
            [StringValueAttribute("B")]
            Bottom,
            [StringValueAttribute("TL")]
            TopLeft,
            [StringValueAttribute("TR")]
            TopRight,            
            [StringValueAttribute("BL")]
            BottomLeft,            
            [StringValueAttribute("BR")]
            BottomRight

        }

        public enum enumWMode
        {
            [StringValueAttribute(null)]
            Default,
            [StringValueAttribute("Window")]
            Window,
            [StringValueAttribute("Opaque")]
            Opaque,
            [StringValueAttribute("Transparent")]
            Transparent
        }

        public enum enumAllowScriptAccess
        {
            [StringValueAttribute(null)]
            Default,
            [StringValueAttribute("sameDomain")]
            SameDomain,
            [StringValueAttribute("Never")]
            Never,
            [StringValueAttribute("Always")]
            Always
        }

        public enum enumNetworking
        {
            [StringValueAttribute(null)]
            Default,
            [StringValueAttribute("all")]
            All,
            [StringValueAttribute("internal")]
            Internal,
            [StringValueAttribute("none")]
            None
        }
        
    }
}
