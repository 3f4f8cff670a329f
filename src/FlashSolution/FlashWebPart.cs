/*
 * Wraps one Flash movie as a personalizable web part. Nearly every setting is a shared-scope
 * property that reads or writes a field of one FlashAttributes instance, so personalization saving
 * and loading flows straight into that object. CreateChildControls adds a single SWFObjectControl
 * child. OnPreRender then copies the attribute object and the container settings onto that child
 * before it renders. Editing goes through the standard editor parts plus a FlashEditorPart
 * appended last. FlashVars are kept as a dictionary but stored and edited as "name=value" lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.IO;

namespace FlashSolution
{
    /// <summary>
    /// The fixed Guid attribute gives this class the same COM identifier on every build.
    /// </summary>
    [Guid("8fce54e0-5008-49f1-b4c4-838bae12f4a8")]
    public class FlashWebPart : WebPart
    {
        /// <summary>
        /// Backing fields for the settings that live on the web part itself, not in the attribute
        /// object.
        /// </summary>
        private string _AltHtml;
        private string _XIMovieUrl;
        private SWFObjectControl.enumFlashContainerTag _FlashContainerTag;
        private string _ContainerCssClass;
        private string _FlashCssClass;

        /// <summary>
        /// Null until CreateChildControls runs; OnPreRender checks for this before copying
        /// settings.
        /// </summary>
        private SWFObjectControl control = null;
        /// <summary>
        /// Built with the part and never replaced, so the wrapper properties below always write
        /// into this one instance and the getter hands out that same reference.
        /// </summary>
        private FlashAttributes flashattributes= new FlashAttributes();
        
        
        public FlashWebPart()
        {
            // WebPartExportMode.All lets exported definitions include every personalizable
            // property, not only the ones that are not marked sensitive.
            this.ExportMode = WebPartExportMode.All;
        }

        /// <summary>
        /// Read-only so callers can change fields of the shared object but cannot swap it for
        /// another.
        /// </summary>
        public FlashAttributes FlashAttributes
        {
            get { return flashattributes; }
        }

        /// <summary>
        /// Only the child control is created here; its settings are copied later in OnPreRender,
        /// after personalization has loaded the values.
        /// </summary>
        protected override void CreateChildControls()
        {
            control = new SWFObjectControl();
            Controls.Add(control);
            base.CreateChildControls();
        }
        /// <summary>
        /// Copies the base editors into a list first, because EditorPartCollection cannot be
        /// changed after it is built.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            List<EditorPart> lParts = new List<EditorPart>();
            foreach (EditorPart oPart in base.CreateEditorParts())
            {

                lParts.Add(oPart);
            }

            // Added after the base parts, so the custom editor follows the standard ones.
            lParts.Add(new FlashEditorPart());
            return new EditorPartCollection(lParts);
        }

        /// <summary>
        /// Settings are pushed to the child on every request just before render, so a value changed
        /// while editing shows up in the same response.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            // If child controls were never created there is nothing to configure, and the copy is
            // skipped.
            if (control != null)
            {
                // Assigns the reference, so the child sees this part's FlashAttributes object
                // itself, not a copy.
                control.Attributes = flashattributes;
                control.AltHtml = AltHtml;
                control.ximovie = XIMovieUrl;
                control.FlashContainerTag = FlashContainerTag;
                control.ContainerCssClass = ContainerCssClass;
                control.FlashCssClass = FlashCssClass;
            }
            base.OnPreRender(e);

        }

        /// <summary>
        /// Hidden from the standard property grid by WebBrowsable(false); it is still personalized
        /// and saved at shared scope.
        /// </summary>
        [Category("Flash Container")]
        [WebDisplayName("Alternative Html")]
        [WebDescription("Alternative Html")]
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string AltHtml
        {
            get { return _AltHtml; }
            set { _AltHtml = value; }
        }

        /// <summary>
        /// Also hidden from the grid; it is passed to the child through its ximovie property.
        /// </summary>
        [Category("Flash Version")]
        [WebDisplayName("ExpressInstall Movie url")]
        [WebDescription("URL of the ExpressInstall flash movie")]
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string XIMovieUrl
        {
            get { return _XIMovieUrl; }
            set { _XIMovieUrl = value; }
        }

        /// <summary>
        /// Typed by an enum nested in SWFObjectControl, so the grid can show its members as a list.
        /// </summary>
        [Category("Flash Container")]
        [WebDisplayName("Flash Container Tag")]
        [WebDescription("Flash Container Tag")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public SWFObjectControl.enumFlashContainerTag FlashContainerTag
        {
            get
            {
                return _FlashContainerTag;
            }
            set
            {
                _FlashContainerTag = value;
            }
        }

        [Category("Flash Container")]
        [WebDisplayName("Container CssClass")]
        [WebDescription("Stylesheet class for Flash Container")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public string ContainerCssClass
        {
            get
            {
                return _ContainerCssClass;
            }
            set
            {
                _ContainerCssClass = value;
            }
        }

        [Category("Flash Settings")]
        [WebDisplayName("Flash CssClass")]
        [WebDescription("Stylesheet class for Flash")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public string FlashCssClass
        {
            get
            {
                return _FlashCssClass;
            }
            set
            {
                _FlashCssClass = value;
            }
        }

        #region Wrappers
        /// <summary>
        /// Each wrapper exists so the personalization system, which works with properties of the
        /// part, can save and load a field of flashattributes; the attribute object is not
        /// personalizable on its own.
        /// </summary>
        [Category("Flash Settings")]
        [WebDisplayName("Movie url")]
        [WebDescription("URL of the flash movie")]
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string MovieUrl
        {
            get
            {
                return this.flashattributes.movie;
            }
            set
            {
                this.flashattributes.movie=value;
            }
        }

        /// <summary>
        /// The value is stored as text as given, with no check on number or unit.
        /// </summary>
        [Category("Flash Settings")]
        [WebDisplayName("Movie width")]
        [WebDescription("Width of the movie.")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public string MovieWidth
        {
            get
            {
                return this.flashattributes.width;
            }
            set
            {
                this.flashattributes.width = value;
            }
        }

        [Category("Flash Settings")]
        [WebDisplayName("Movie height")]
        [WebDescription("Height of the movie.")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public string MovieHeight
        {
            get
            {
                return this.flashattributes.height;
            }
            set
            {
                this.flashattributes.height = value;
            }
        }

        /// <summary>
        /// Hidden from the grid; if never set it returns the starting version from FlashAttributes.
        /// </summary>
        [Category("Flash Version")]
        [WebDisplayName("Required Minimal FlashPlayer Version")]
        [WebDescription("Required Minimal FlashPlayer version.")]
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string Version
        {
            get
            {
                return this.flashattributes.version;
            }
            set
            {
                this.flashattributes.version = value;
            }
        }

        [Category("Flash Settings")]
        [WebDisplayName("MovieID")]
        [WebDescription("Identifies the Flash movie to the host environment (a web browser, for example) so that it can be referenced using a scripting language. OBJECT-specific.")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public string MovieID
        {
            get
            {
                return this.flashattributes.id;
            }
            set
            {
                this.flashattributes.id = value;
            }
        }

        [Category("Flash Settings")]
        [WebDisplayName("Name")]
        [WebDescription("Identifies the Flash movie to the host environment (a web browser, typically) so that it can be referenced using a scripting language such as JavaScript or VBScript.")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public string Name
        {
            get
            {
                return this.flashattributes.name;
            }
            set
            {
                this.flashattributes.name = value;
            }
        }

        /// <summary>
        /// The property name is spelled as shown and is the key personalization saves under, so
        /// renaming it leaves earlier saved values unread.
        /// </summary>
        [Category("Flash Settings")]
        [WebDisplayName("SWLiveConnect")]
        [WebDescription("Specifies whether the browser should start Java when loading the Flash Player for the first time.")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumBoolean SWLiveCconnect
        {
            get
            {
                return this.flashattributes.swliveconnect;
            }
            set
            {
                this.flashattributes.swliveconnect = value;
            }
        }

        [Category("Flash Settings")]
        [WebDisplayName("Play")]
        [WebDescription("Specifies whether the movie begins playing immediately on loading in the browser.")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumBoolean Play
        {
            get
            {
                return this.flashattributes.play;
            }
            set
            {
                this.flashattributes.play = value;
            }
        }

        [Category("Flash Settings")]
        [WebDisplayName("Loop")]
        [WebDescription("Specifies whether the movie repeats indefinitely or stops when it reaches the last frame.")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumBoolean Loop
        {
            get
            {
                return this.flashattributes.loop;
            }
            set
            {
                this.flashattributes.loop = value;
            }
        }

        [Category("Flash Settings")]
        [WebDisplayName("Menu")]
        [WebDescription("Setting to choose wether to displays the full menu, allowing the user a variety of options to enhance or control playback.")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumBoolean Menu
        {
            get
            {
                return this.flashattributes.menu;
            }
            set
            {
                this.flashattributes.menu = value;
            }
        }

        /// <summary>
        /// Enum wrappers like this one start at Default, whose string tag is null, until an editor
        /// picks another member.
        /// </summary>
        [Category("Flash Settings")]
        [WebDisplayName("Quality")]
        [WebDescription("Playback quality of the movie")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumQuality Quality
        {
            get
            {
                return this.flashattributes.quality;
            }
            set
            {
                this.flashattributes.quality = value;
            }
        }

        [Category("Flash Settings")]
        [WebDisplayName("Scale")]
        [WebDescription("Scaling of the movie")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumScale Scale
        {
            get
            {
                return this.flashattributes.scale;
            }
            set
            {
                this.flashattributes.scale = value;
            }
        }

        [Category("Flash Settings")]
        [WebDisplayName("Align")]
        [WebDescription("Alignment of the movie")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumAlign Align
        {
            get
            {
                return this.flashattributes.align;
            }
            set
            {
                this.flashattributes.align = value;
            }
        }

        [Category("Flash Settings")]
        [WebDisplayName("sAlign")]
        [WebDescription("Alignment of the movie")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumSAlign sAlign
        {
            get
            {
                return this.flashattributes.salign;
            }
            set
            {
                this.flashattributes.salign = value;
            }
        }

        [Category("Flash Settings")]
        [WebDisplayName("WindowMode")]
        [WebDescription("WindowMode setting")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumWMode WindowMode
        {
            get
            {
                return this.flashattributes.wmode;
            }
            set
            {
                this.flashattributes.wmode = value;
            }
        }

        /// <summary>
        /// Stored as text as entered; the display name asks for #FFFFFF format, but nothing here
        /// checks or normalizes it.
        /// </summary>
        [Category("Flash Settings")]
        [WebDisplayName("Background color (format: #FFFFFF)")]
        [WebDescription("Background color setting. #FFFFFF or ffffff")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public string BackgroundColor
        {
            get
            {
                return this.flashattributes.bgcolor;
            }
            set
            {
                this.flashattributes.bgcolor = value;
            }
        }

        [Category("Flash Settings")]
        [WebDisplayName("Basepath")]
        [WebDescription("sets the base directlory or URL to use to resolve relative paths")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public string Basepath
        {
            get
            {
                return this.flashattributes.basepath;
            }
            set
            {
                this.flashattributes.basepath = value;
            }
        }

        /// <summary>
        /// Turns the dictionary into text and back, so personalization can store the variables as
        /// one string. The setter parses what the getter writes.
        /// </summary>
        [Category("Flash Settings")]
        [WebDisplayName("FlashVars")]
        [WebDescription("FlashVars collection")]
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string flashvars
        {
            get
            {
                // Writes one "key=value" line per entry, each ending in CRLF, so an empty
                // dictionary yields an empty string.
                StringBuilder b = new StringBuilder();
                foreach (KeyValuePair<string, string> fl in  flashattributes.flashvars)
                {
                    b.AppendFormat("{0}={1}\r\n", fl.Key, fl.Value);
                }
                return b.ToString();
            }
            set
            {
                // Cleared first, so setting null or an empty string removes every variable and a
                // new value never merges with old entries.
                flashattributes.flashvars.Clear();
                if (!string.IsNullOrEmpty(value))
                {
                    // ReadLine accepts CR, LF or CRLF endings, so text pasted from any source
                    // splits into the same lines.
                    StringReader rdr = new StringReader(value);
                    string t = rdr.ReadLine();
                    while (t != null)
                    {
                        // Splits at the first '=' only, so "url=a.swf?x=1" gives the key "url" and
                        // the value "a.swf?x=1".
                        string[] nv = t.Split(new char[] { '=' }, 2);
                        // A line with no '=' gives one part and is silently dropped; this also
                        // covers blank lines.
                        if (nv.Length == 2)
                        {
                            // Both sides are trimmed, so " speed = 5 " is stored as key "speed"
                            // with value "5"; a line such as "=5" stores an empty key.
                            string n = nv[0].Trim();
                            string v = nv[1].Trim();
                            // The indexer overwrites, so with "a=1" followed by "a=2" only a=2 is
                            // kept.
                            flashattributes.flashvars[n] = v;
                        }
                        t = rdr.ReadLine();
                    }
                    rdr.Close();
                }
            }
        }

        [Category("Flash Settings")]
        [WebDisplayName("DeviceFont")]
        [WebDescription("use a device font for a static text field.")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumBoolean DeviceFont
        {
            get
            {
                return this.flashattributes.devicefont;
            }
            set
            {
                this.flashattributes.devicefont = value;
            }
        }

        [Category("Flash Settings")]
        [WebDisplayName("AllowsSriptAccess")]
        [WebDescription("The AllowScriptAccess parameter of the Macromedia Flash Player controls the ability to perform outbound scripting from within a Flash SWF.")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumAllowScriptAccess AllowScriptAccess
        {
            get
            {
                return this.flashattributes.allowscriptaccess;
            }
            set
            {
                this.flashattributes.allowscriptaccess = value;
            }
        }


        /// <summary>
        /// Kept alongside MovieHeight rather than replacing it; the description suggests a
        /// percentage, but any text is accepted.
        /// </summary>
        [Category("Flash Settings")]
        [WebDisplayName("sHeight")]
        [WebDescription("Extra params to specify height in percentage (i.e. 100%)")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public string sHeight
        {
            get
            {
                return this.flashattributes.sHeight;
            }
            set
            {
                this.flashattributes.sHeight = value;
            }
        }

        /// <summary>
        /// Matches sHeight for the width: stored as given without validation.
        /// </summary>
        [Category("Flash Settings")]
        [WebDisplayName("sWidth")]
        [WebDescription("Extra params to specify width in percentage (i.e. 100%)")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public string sWidth
        {
            get
            {
                return this.flashattributes.sWidth;
            }
            set
            {
                this.flashattributes.sWidth = value;
            }
        }

        /// <summary>
        /// The boolean wrappers here all use enumBoolean, so each has three states; Default differs
        /// from False.
        /// </summary>
        [Category("Flash Settings")]
        [WebDisplayName("Allow Fullscreen")]
        [WebDescription("Allow Fullscreen")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumBoolean AllowFullscreen
        {
            get
            {
                return this.flashattributes.allowfullscreen;
            }
            set
            {
                this.flashattributes.allowfullscreen = value;
            }
        }

        [Category("Flash Settings")]
        [WebDisplayName("SeamlessTabbing")]
        [WebDescription("SeamlessTabbing")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumBoolean SeamlessTabbing
        {
            get
            {
                return this.flashattributes.seamlesstabbing;
            }
            set
            {
                this.flashattributes.seamlesstabbing = value;
            }
        }

        /// <summary>
        /// Last wrapper of the region; like the others, it only reads and writes a field of
        /// flashattributes.
        /// </summary>
        [Category("Flash Settings")]
        [WebDisplayName("Allow Networking")]
        [WebDescription("Allow Networking")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public FlashAttributes.enumNetworking AllowNetworking
        {
            get
            {
                return this.flashattributes.allownetworking;
            }
            set
            {
                this.flashattributes.allownetworking = value;
            }
        }
        #endregion
    }
}
