/*
 * Renders a Flash movie as a container element holding alternative HTML, followed by a script
 * block that calls swfobject.embedSWF to replace that container. The owner must set the attributes
 * and container settings before child controls are created, because CreateChildControls reads them
 * once to build the markup. Options that are not Default or empty are gathered into three
 * JavaScript object literals (params, flashvars, attributes) by AddParameter. Every value placed
 * in a string literal passes through JsStringEncode. Nothing is rendered when the movie URL is
 * null.
 */
using System;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Resources;
using FlashSolution;

namespace FlashSolution
{
    public class SWFObjectControl : Control
    {
        FlashAttributes _Attributes = new FlashAttributes();

        string _ContainerCssClass;

        public string ContainerCssClass
        {
            get { return _ContainerCssClass; }
            set { _ContainerCssClass = value; }
        }

        string _FlashCssClass;

        public string FlashCssClass
        {
            get { return _FlashCssClass; }
            set { _FlashCssClass = value; }
        }


        string _ximovie;

        public string ximovie
        {
            get { return _ximovie; }
            set { _ximovie = value; }
        }

        /// <summary>
        /// Each member's StringValue gives the tag name; Default, the zero value an unset property
        /// holds, renders the same div as Div.
        /// </summary>
        public enum enumFlashContainerTag
        {
            [StringValue("div")]
            Default = 0,
            [StringValue("div")]
            Div = 1,
            [StringValue("span")]
            Span = 2,
            [StringValue("h1")]
            H1 = 3
        }

        enumFlashContainerTag _FlashContainerTag;

        public enumFlashContainerTag FlashContainerTag
        {
            get { return _FlashContainerTag; }
            set { _FlashContainerTag = value; }
        }



        public FlashAttributes Attributes
        {
            get { return _Attributes; }
            set { _Attributes = value; }
        }

        /// <summary>
        /// Fallback inner HTML used only when AltHtml is null; derived controls can override it.
        /// </summary>
        protected virtual string DefaultAltHtml
        {
            get { return string.Empty; }
        }

        string _AltHtml = null;

        public string AltHtml
        {
            get { return _AltHtml; }
            set { _AltHtml = value; }
        }

        protected override void CreateChildControls()
        {
            // Only null suppresses output; an empty movie URL still renders the container and the
            // script.
            if (Attributes.movie == null) return;

            string containerTagName = StringValueAttribute.StringFromEnum(FlashContainerTag);
            HtmlGenericControl container = new HtmlGenericControl(containerTagName);
            if (!string.IsNullOrEmpty(ContainerCssClass))
                container.Attributes.Add("class", ContainerCssClass);

            // Fixed ID; the script targets the element by ClientID, which includes the IDs of
            // enclosing naming containers.
            container.ID = "SWFObjectContainer";

            if (AltHtml != null)
            {
                container.InnerHtml = AltHtml;
            }
            else
            {
                container.InnerHtml = DefaultAltHtml;
            }

            this.Controls.Add(container);

            // Added after the container so the script follows the element it replaces in the page.
            HtmlGenericControl script = new HtmlGenericControl("script");

            script.Attributes.Add("type", "text/javascript");
            script.Attributes.Add("language", "javascript");

            this.Controls.Add(script);

            // Options equal to Default are left out of params entirely rather than written with a
            // default value.
            StringBuilder sb = new StringBuilder();
            if (Attributes.play != FlashAttributes.enumBoolean.Default)
                AddParameter(sb, "play", StringValueAttribute.StringFromEnum(Attributes.play));
            if (Attributes.loop != FlashAttributes.enumBoolean.Default)
                AddParameter(sb, "loop", StringValueAttribute.StringFromEnum(Attributes.loop));

            if (Attributes.menu != FlashAttributes.enumBoolean.Default)
                AddParameter(sb, "menu", StringValueAttribute.StringFromEnum(Attributes.menu));

            if (Attributes.quality != FlashAttributes.enumQuality.Default)
                AddParameter(sb, "quality", StringValueAttribute.StringFromEnum(Attributes.quality));

            if (Attributes.scale != FlashAttributes.enumScale.Default)
                AddParameter(sb, "scale", StringValueAttribute.StringFromEnum(Attributes.scale));

            if (Attributes.salign != FlashAttributes.enumSAlign.Default)
                AddParameter(sb, "salign", StringValueAttribute.StringFromEnum(Attributes.salign));

            if (Attributes.wmode != FlashAttributes.enumWMode.Default)
                AddParameter(sb, "wmode", StringValueAttribute.StringFromEnum(Attributes.wmode));

            if (!string.IsNullOrEmpty(Attributes.bgcolor))
                AddParameter(sb, "bgcolor", Attributes.bgcolor);

            if (!string.IsNullOrEmpty(Attributes.basepath))
                AddParameter(sb, "base", Attributes.basepath);

            if (Attributes.swliveconnect != FlashAttributes.enumBoolean.Default)
                AddParameter(sb, "swliveconnect", StringValueAttribute.StringFromEnum(Attributes.swliveconnect));

            if (Attributes.devicefont != FlashAttributes.enumBoolean.Default)
                AddParameter(sb, "devicefont", StringValueAttribute.StringFromEnum(Attributes.devicefont));

            if (Attributes.allowscriptaccess != FlashAttributes.enumAllowScriptAccess.Default)
                AddParameter(sb, "allowscriptaccess", StringValueAttribute.StringFromEnum(Attributes.allowscriptaccess));

            if (Attributes.allowfullscreen != FlashAttributes.enumBoolean.Default)
                AddParameter(sb, "allowfullscreen", StringValueAttribute.StringFromEnum(Attributes.allowfullscreen));

            if (Attributes.seamlesstabbing != FlashAttributes.enumBoolean.Default)
                AddParameter(sb, "seamlesstabbing", StringValueAttribute.StringFromEnum(Attributes.seamlesstabbing));

            if (Attributes.allownetworking != FlashAttributes.enumNetworking.Default)
                AddParameter(sb, "allownetworking", StringValueAttribute.StringFromEnum(Attributes.allownetworking));


            // The prefix is inserted only after all entries exist because AddParameter treats a
            // non-zero length as the cue for a leading comma; with bgcolor ffffff and basepath
            // media the result is var params = {"bgcolor":"ffffff", "base":"media"}; and with no
            // options it is var params = {};
            sb.Insert(0, "var params = {");
            sb.Append("};");

            StringBuilder sbflashvars = new StringBuilder();
            // Every flashvar is emitted, including ones with empty values.
            foreach (string k in Attributes.flashvars.Keys)
            {
                string v = Attributes.flashvars[k];
                AddParameter(sbflashvars, k, v);
            }
            sbflashvars.Insert(0, "var flashvars = {");
            sbflashvars.Append("};");

            StringBuilder sbattrs = new StringBuilder();
            if (!string.IsNullOrEmpty(Attributes.id))
                AddParameter(sbattrs, "id", Attributes.id);

            if (!string.IsNullOrEmpty(Attributes.name))
                AddParameter(sbattrs, "name", Attributes.name);

            if (Attributes.align != FlashAttributes.enumAlign.Default)
                AddParameter(sbattrs, "align", StringValueAttribute.StringFromEnum(Attributes.align));

            if (!string.IsNullOrEmpty(FlashCssClass))
                AddParameter(sbattrs, "styleclass", FlashCssClass);

            sbattrs.Insert(0, "var attributes = {");
            sbattrs.Append("};");

            StringBuilder sb_swfobject = new StringBuilder();

            sb_swfobject.Append(sb);
            sb_swfobject.Append(sbflashvars);
            sb_swfobject.Append(sbattrs);

            // Arguments in order: movie URL, container client ID, width, height, minimum version,
            // express-install URL, then the three objects; these six strings are script-escaped
            // but, unlike AddParameter values, not URL-encoded.
            sb_swfobject.Append("swfobject.embedSWF(");
            sb_swfobject.Append("\"" + JsStringEncode(Attributes.movie) + "\",");
            sb_swfobject.Append("\"" + JsStringEncode(container.ClientID) + "\",");
            sb_swfobject.Append("\"" + JsStringEncode(Attributes.width) + "\",");
            sb_swfobject.Append("\"" + JsStringEncode(Attributes.height) + "\",");
            sb_swfobject.Append("\"" + JsStringEncode(Attributes.version) + "\",");
            sb_swfobject.Append("\"" + JsStringEncode(ximovie) + "\",flashvars,params,attributes);");


            // The script is held as a literal child so its text is written as-is inside the script
            // element.
            script.Controls.Add(new System.Web.UI.LiteralControl(sb_swfobject.ToString()));
        }
        /// <summary>
        /// Appends one "key":"value" pair, with a comma before it when the builder already holds
        /// text; the value is URL-path-encoded through HttpContext.Current before script escaping,
        /// so this needs an active request.
        /// </summary>
        private void AddParameter(StringBuilder sb, string param, string value)
        {
            if (sb.Length > 0)
                sb.Append(", ");
            sb.AppendFormat("\"{0}\":\"{1}\"", JsStringEncode(param), JsStringEncode(HttpContext.Current.Server.UrlPathEncode(value)));
        }

        private static string JsStringEncode(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c < ' ' || c == '\\' || c == '"' || c == '\'' || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029')
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }


    }

}
