/*
 * Embeds a Flash movie in an ASP.NET web part whose settings are stored through shared
 * personalization and edited in the tool pane. Most personalizable properties keep no state of
 * their own. They read and write fields of one FlashAttributes object, so loading personalization
 * fills that object. The container settings have their own backing fields, and the FlashVars
 * dictionary is persisted as a text property of key=value lines. The part creates one
 * SWFObjectControl child and, in OnPreRender, hands it the attributes and container settings,
 * which the child later turns into markup and script.
 */
using System;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.ComponentModel.Design;

using Microsoft.Win32;
using System.Collections.Generic;

namespace FlashSolution
{
    /// <summary>
    /// Every property below uses PersonalizationScope.Shared, so a stored value applies to all
    /// users of the page rather than to one user.
    /// </summary>
    [Guid("8fce54e0-5008-49f1-b4c4-838bae12f4a8")]
    public class FlashWebPart : WebPart
    {
      
        /// <summary>
        /// Rendering child; it stays null until CreateChildControls runs, which is why OnPreRender
        /// checks it before copying settings.
        /// </summary>
        private SWFObjectControl control = null;
        /// <summary>
        /// Created with the part rather than in CreateChildControls because personalization calls
        /// the proxy property setters before child controls exist, and each of those setters
        /// dereferences this object.
        /// </summary>
        private FlashAttributes flashattributes = new FlashAttributes();

        public FlashWebPart()
        {
            // All makes an export include every personalizable property, including any marked
            // sensitive, instead of only non-sensitive data.
            this.ExportMode = WebPartExportMode.All;
        }

        /// <summary>
        /// Returns the same field the proxy properties below read and write, so changes made
        /// through it show up in those properties.
        /// </summary>
        public FlashAttributes FlashAttributes
        {
            get
            {
                return flashattributes;
            }
        }

        protected override void CreateChildControls()
        {
            // A fresh child is built with default settings; the real values are assigned later in
            // OnPreRender.
            control = new SWFObjectControl();

            this.Controls.Add(control);
            base.CreateChildControls();
        }

        public override EditorPartCollection CreateEditorParts()
        {

            // Base editor parts are copied first so the standard parts keep their place and the
            // custom part is appended after them.
            List<EditorPart> editorParts = new List<EditorPart>();
            foreach (EditorPart item in base.CreateEditorParts())
            {
                editorParts.Add(item);
            }

            // The list is turned into a new EditorPartCollection because that collection is
            // read-only once constructed.
            editorParts.Add(new FlashVarsEditorPart());

            return new EditorPartCollection(editorParts);
        }

        /// <summary>
        /// PreRender runs this part's EnsureChildControls, then this method, then the children's
        /// pre-render, so the child normally receives these values before building its own controls
        /// from them.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {

            // Skips the hand-over if child controls were never created.
            if (control != null)
            {
                // Passes the attributes object that the personalized proxy properties have been
                // filling.
                control.Attributes = flashattributes;
                control.AltHtml = this.AltHtml;
                control.ximovie = this.XIMovieUrl;
                control.FlashContainerTag = this.FlashContainerTag;
                control.ContainerCssClass = this.ContainerCssClass;
                control.FlashCssClass = this.FlashCssClass;
            }

            base.OnPreRender(e);
        }
        #region Flash Container Properties

        /// <summary>
        /// Null when never set, in which case the child falls back to its DefaultAltHtml; an empty
        /// string is kept as empty.
        /// </summary>
        string _AltHtml;
        [WebBrowsable(true),
           Category("Flash Container"),
           WebDisplayName("Alternative Html"),
           WebDescription("Alternative Html"),
           Personalizable(PersonalizationScope.Shared)
           ]
        public string AltHtml
        {
            get { return _AltHtml; }
            set { _AltHtml = value; }
        }

        /// <summary>
        /// Becomes the express-install argument of swfobject.embedSWF; null is written as an empty
        /// string.
        /// </summary>
        string _ximovie;
        [Personalizable(PersonalizationScope.Shared),
           WebDescription("URL of the ExpressInstall flash movie"),
           WebBrowsable(true),
           Category("Flash Version"),
           WebDisplayName("ExpressInstall Movie url")
           ]
        public string XIMovieUrl
        {
            get { return _ximovie; }
            set { _ximovie = value; }
        }

        /// <summary>
        /// An unset value is Default, which the child renders as a div.
        /// </summary>
        SWFObjectControl.enumFlashContainerTag _FlashContainerTag;
        [Personalizable(PersonalizationScope.Shared),
           Category("Flash Container"),
           WebDescription("Flash Container Tag"),
           WebDisplayName("Flash Container Tag"),
           WebBrowsable(true)
           ]
        public SWFObjectControl.enumFlashContainerTag FlashContainerTag
        {
            get { return _FlashContainerTag; }
            set { _FlashContainerTag = value; }
        }

        /// <summary>
        /// Written as the container element's class attribute only when non-empty.
        /// </summary>
        string _ContainerCssClass;
        [WebDisplayName("Container CssClass"),
           Category("Flash Container"),
           WebDescription("Stylesheet class for Flash Container"),
           Personalizable(PersonalizationScope.Shared),
           WebBrowsable(true)
           ]
        public string ContainerCssClass
        {
            get { return _ContainerCssClass; }
            set { _ContainerCssClass = value; }
        }

        /// <summary>
        /// Sent to swfobject as styleclass in the attributes object, not applied to the container
        /// element.
        /// </summary>
        string _FlashCssClass;
        [WebDisplayName("Flash CssClass"),
           Category("Flash Settings"),
           WebDescription("Stylesheet class for Flash"),
           Personalizable(PersonalizationScope.Shared),
           WebBrowsable(true)
           ]
        public string FlashCssClass
        {
            get { return _FlashCssClass; }
            set { _FlashCssClass = value; }
        }


        #endregion
        #region FlashAttributes
        /// <summary>
        /// While this is null the child renders nothing, not even the container or the alternative
        /// HTML.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [Category("Flash Settings")]
        [WebDisplayName("Movie url")]
        [WebDescription("URL of the flash movie")]
        public string MovieUrl
        {
            get { return flashattributes.movie; }
            set { flashattributes.movie = value; }
        }

        /// <summary>
        /// Passed script-escaped but otherwise unchanged as the width argument of embedSWF.
        /// </summary>
        [WebBrowsable(true)]
        [Category("Flash Settings")]
        [WebDisplayName("Movie width")]
        [WebDescription("Width of the movie.")]
        [Personalizable(PersonalizationScope.Shared)]
        public string MovieWidth
        {
            get { return flashattributes.width; }
            set { flashattributes.width = value; }
        }

        /// <summary>
        /// Passed as the height argument of embedSWF in the same way as the width.
        /// </summary>
        [WebBrowsable(true)]
        [Category("Flash Settings")]
        [WebDisplayName("Movie height")]
        [WebDescription("Height of the movie.")]
        [Personalizable(PersonalizationScope.Shared)]
        public string MovieHeight
        {
            get { return flashattributes.height; }
            set { flashattributes.height = value; }
        }

        /// <summary>
        /// Passed as the minimum player version argument of embedSWF.
        /// </summary>
        [Category("Flash Version")]
        [WebBrowsable(true),
           WebDisplayName("Required Minimal FlashPlayer Version"),
           WebDescription("Required Minimal FlashPlayer version.")]
        [Personalizable(PersonalizationScope.Shared)]
        public string Version
        {
            get { return flashattributes.version; }
            set { flashattributes.version = value; }
        }

        /// <summary>
        /// Added to the attributes object under id only when non-empty.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [Category("Flash Settings")]
        [WebDisplayName("MovieID")]
        [WebDescription("Identifies the Flash movie to the host environment (a web browser, for example) so that it can be referenced using a scripting language. OBJECT-specific.")]
        public string MovieID
        {
            get { return flashattributes.id; }
            set { flashattributes.id = value; }
        }

        /// <summary>
        /// Added to the attributes object under name only when non-empty.
        /// </summary>
        [WebBrowsable(true)]
        [WebDisplayName("Name")]
        [WebDescription("Identifies the Flash movie to the host environment (a web browser, typically) so that it can be referenced using a scripting language such as JavaScript or VBScript.")]
        [Personalizable(PersonalizationScope.Shared)]
        [Category("Flash Settings")]
        public string Name
        {
            get { return flashattributes.name; }
            set { flashattributes.name = value; }
        }

        /// <summary>
        /// For this and the other enum settings, Default leaves the entry out of the generated
        /// script; any other value is written as its StringValue text.
        /// </summary>
        [WebBrowsable(true)]
        [WebDisplayName("SWLiveConnect")]
        [WebDescription("Specifies whether the browser should start Java when loading the Flash Player for the first time.")]
        [Personalizable(PersonalizationScope.Shared)]
        [Category("Flash Settings")]
        public FlashAttributes.enumBoolean SWLiveCconnect
        {
            get { return flashattributes.swliveconnect; }
            set { flashattributes.swliveconnect = value; }
        }

        [WebBrowsable(true),
           WebDisplayName("Play"),
           WebDescription("Specifies whether the movie begins playing immediately on loading in the browser.")]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumBoolean Play
        {
            get { return flashattributes.play; }
            set { flashattributes.play = value; }
        }

        [WebBrowsable(true),
           WebDisplayName("Loop"),
           WebDescription("Specifies whether the movie repeats indefinitely or stops when it reaches the last frame.")]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumBoolean Loop
        {
            get { return flashattributes.loop; }
            set { flashattributes.loop = value; }
        }

        [WebBrowsable(true),
           WebDisplayName("Menu"),
           WebDescription("Setting to choose wether to displays the full menu, allowing the user a variety of options to enhance or control playback.")]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumBoolean Menu
        {
            get { return flashattributes.menu; }
            set { flashattributes.menu = value; }
        }

        /// <summary>
        /// Written to the params object under quality unless Default.
        /// </summary>
        [WebBrowsable(true),
           WebDisplayName("Quality"),
           WebDescription("Playback quality of the movie")]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumQuality Quality
        {
            get { return flashattributes.quality; }
            set { flashattributes.quality = value; }
        }

        [WebBrowsable(true),
           WebDisplayName("Scale"),
           WebDescription("Scaling of the movie")]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumScale Scale
        {
            get { return flashattributes.scale; }
            set { flashattributes.scale = value; }
        }

        /// <summary>
        /// Unlike most options, this one goes into the attributes object rather than params.
        /// </summary>
        [WebBrowsable(true),
           WebDisplayName("Align"),
           WebDescription("Alignment of the movie")]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumAlign Align
        {
            get { return flashattributes.align; }
            set { flashattributes.align = value; }
        }

        /// <summary>
        /// Written to params under salign unless Default.
        /// </summary>
        [WebBrowsable(true),
           WebDisplayName("sAlign"),
           WebDescription("Alignment of the movie")]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumSAlign sAlign
        {
            get { return flashattributes.salign; }
            set { flashattributes.salign = value; }
        }

        /// <summary>
        /// Written to params under wmode unless Default.
        /// </summary>
        [WebBrowsable(true),
           WebDisplayName("WindowMode"),
           WebDescription("WindowMode setting")]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumWMode WindowMode
        {
            get { return flashattributes.wmode; }
            set { flashattributes.wmode = value; }
        }

        /// <summary>
        /// Written to params only when non-empty and, like every params value, URL-path-encoded
        /// first.
        /// </summary>
        [WebBrowsable(true),
           WebDisplayName("Background color (format: #FFFFFF)"),
           WebDescription("Background color setting. #FFFFFF or ffffff")]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public string BackgroundColor
        {
            get { return flashattributes.bgcolor; }
            set { flashattributes.bgcolor = value; }
        }

        /// <summary>
        /// Written to params under the key base, not basepath.
        /// </summary>
        [WebBrowsable(true),
           WebDisplayName("Basepath"),
           WebDescription("sets the base directlory or URL to use to resolve relative paths")]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public string Basepath
        {
            get { return flashattributes.basepath; }
            set { flashattributes.basepath = value; }
        }

        /// <summary>
        /// Hidden from the tool pane but still personalized, so the FlashVars dictionary is saved
        /// as text with one key=value line per entry and rebuilt from that text on load.
        /// </summary>
        [WebBrowsable(false),
           WebDisplayName("FlashVars"),
           WebDescription("FlashVars collection")]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public string flashvars
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> item in flashattributes.flashvars)
                {
                    // For entries a=1 and b=x the getter returns a=1, CR LF, b=x, CR LF, which the
                    // setter parses back into the same two entries.
                    sb.AppendFormat("{0}={1}\r\n", item.Key, item.Value);
                }
                return sb.ToString();
            }
            set
            {
                // Clearing first makes the text a full replacement; null or empty input leaves the
                // dictionary empty.
                flashattributes.flashvars.Clear();
                if (!string.IsNullOrEmpty(value))
                {
                    System.IO.StringReader sr = new System.IO.StringReader(value);
                    string l = sr.ReadLine();
                    while (l != null)
                    {
                        // Splitting into at most two parts keeps later equals signs in the value,
                        // so url=a=b gives key url and value a=b; lines with no equals sign are
                        // skipped.
                        string[] kv = l.Split(new char[] { '=' }, 2);
                        if (kv.Length == 2)
                        {
                            string k = kv[0].Trim();
                            string v = kv[1].Trim();
                            // Keys and values are trimmed, and a repeated key keeps its last value
                            // because the indexer overwrites.
                            flashattributes.flashvars[k] = v;
                        }
                        l = sr.ReadLine();
                    }
                    sr.Close();
                }
            }
        }

        [WebBrowsable(true),
           WebDisplayName("DeviceFont"),
           WebDescription("use a device font for a static text field.")
           ]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumBoolean DeviceFont
        {
            get { return flashattributes.devicefont; }
            set { flashattributes.devicefont = value; }
        }

        /// <summary>
        /// Written to params under allowscriptaccess unless Default.
        /// </summary>
        [WebBrowsable(true),
          WebDisplayName("AllowsSriptAccess"),
          WebDescription("The AllowScriptAccess parameter of the Macromedia Flash Player controls the ability to perform outbound scripting from within a Flash SWF.")]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumAllowScriptAccess AllowScriptAccess
        {
            get { return flashattributes.allowscriptaccess; }
            set { flashattributes.allowscriptaccess = value; }
        }

        [WebBrowsable(true),
           WebDisplayName("sHeight"),
           WebDescription("Extra params to specify height in percentage (i.e. 100%)")]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public string sHeight
        {
            get { return flashattributes.sHeight; }
            set { flashattributes.sHeight = value; }
        }

        [WebBrowsable(true),
           WebDisplayName("sWidth"),
           WebDescription("Extra params to specify width in percentage (i.e. 100%)")]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public string sWidth
        {
            get { return flashattributes.sWidth; }
            set { flashattributes.sWidth = value; }
        }

        [WebBrowsable(true),
           WebDisplayName("Allow Fullscreen"),
           WebDescription("Allow Fullscreen")]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumBoolean AllowFullscreen
        {
            get { return flashattributes.allowfullscreen; }
            set { flashattributes.allowfullscreen = value; }
        }

        [WebBrowsable(true),
           WebDisplayName("SeamlessTabbing"),
           WebDescription("SeamlessTabbing")]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumBoolean SeamlessTabbing
        {
            get { return flashattributes.seamlesstabbing; }
            set { flashattributes.seamlesstabbing = value; }
        }

        /// <summary>
        /// Written to params under allownetworking unless Default.
        /// </summary>
        [WebBrowsable(true),
           WebDisplayName("Allow Networking"),
           WebDescription("Allow Networking")]
        [Category("Flash Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumNetworking AllowNetworking
        {
            get { return flashattributes.allownetworking; }
            set { flashattributes.allownetworking = value; }
        }

        #endregion
    }
}
