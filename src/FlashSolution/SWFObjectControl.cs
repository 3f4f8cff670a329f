/*
 * Renders a Flash movie through the swfobject script and supplies the controls that the Flash
 * editor part builds its form from. SWFObjectControl emits a container element holding fallback
 * HTML, then an inline script. That script builds params, flashvars and attributes objects from
 * its FlashAttributes and calls embedSWF on the container's client id. StringValueAttribute maps
 * enum members to the strings used for those values and for the container tag, reading them by
 * reflection. EditorPartCollapsableTable adds a clickable header and a hidden div to an editor
 * part, and each section row wraps one input in an EditorPartControlCell that adds a labelled
 * header, a body and a dotted divider.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml.Serialization;
using System.Collections;
using System.Globalization;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.WebControls;


namespace FlashSolution {
    public class SWFObjectControl : Control
    {
        /// <summary>
        /// Starts as a new FlashAttributes, so Attributes is non-null unless a caller assigns null.
        /// </summary>
        private FlashAttributes _Attributes = new FlashAttributes();
        /// <summary>
        /// Null means DefaultAltHtml is used. An empty string instead leaves the container empty.
        /// </summary>
        private string _AltHtml = null;
        private string containerCssClass;
        private string flashCssClass;
        private string _ximovie;

        public string ContainerCssClass
        {
            get { return containerCssClass; }
            set { containerCssClass = value; }
        }

        public string FlashCssClass
        {
            get { return flashCssClass; }
            set { flashCssClass = value; }
        }

        /// <summary>
        /// Passed to embedSWF as the sixth argument, after the version, for the express install
        /// movie.
        /// </summary>
        public string ximovie
        {
            get { return _ximovie; }
            set { _ximovie = value; }
        }
        /// <summary>
        /// Default and Div both map to "div", so an unset value (0) still renders a div. The mapped
        /// text is used directly as the container's tag name.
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
            H1 = 3,
            [StringValue("h2")]
            H2 = 4,
            [StringValue("h3")]
            H3 = 5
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
        /// Used only when AltHtml is null; a subclass can override it to supply its own fallback
        /// markup.
        /// </summary>
        protected virtual string DefaultAltHtml
        {
            get { return string.Empty; }
        }

        public string AltHtml
        {
            get { return _AltHtml; }
            set { _AltHtml = value; }
        }

        protected override void CreateChildControls()
        {
            // Without a movie URL no child controls are created, so the control renders nothing.
            if (Attributes.movie == null) return;
            string containerTagName = StringValueAttribute.StringFromEnum(FlashContainerTag);
            HtmlGenericControl container = new HtmlGenericControl(containerTagName);
            if (!string.IsNullOrEmpty(ContainerCssClass)) container.Attributes.Add("class", ContainerCssClass);
            // embedSWF receives container.ClientID, which includes naming-container prefixes. Two
            // of these controls in the same naming container would share this id.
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

            // The script element is added after the container; its body is filled in at the end of
            // this method.
            HtmlGenericControl script = new HtmlGenericControl("script");
            script.Attributes.Add("type", "text/javascript");
            script.Attributes.Add("language", "javascript");
            this.Controls.Add(script);

            StringBuilder sbParams = new StringBuilder();
            // Each player parameter is emitted only when it differs from Default or is non-empty,
            // so unset options are left out of the params object.
            if (Attributes.play != FlashAttributes.enumBoolean.Default) AddParameter(sbParams, "play", StringValueAttribute.StringFromEnum(Attributes.play));
            if (Attributes.loop != FlashAttributes.enumBoolean.Default) AddParameter(sbParams, "loop", StringValueAttribute.StringFromEnum(Attributes.loop));
            if (Attributes.menu != FlashAttributes.enumBoolean.Default) AddParameter(sbParams, "menu", StringValueAttribute.StringFromEnum(Attributes.menu));
            if (Attributes.quality != FlashAttributes.enumQuality.Default) AddParameter(sbParams, "quality", StringValueAttribute.StringFromEnum(Attributes.quality));
            if (Attributes.scale != FlashAttributes.enumScale.Default) AddParameter(sbParams, "scale", StringValueAttribute.StringFromEnum(Attributes.scale));
            if (Attributes.salign != FlashAttributes.enumSAlign.Default) AddParameter(sbParams, "salign", StringValueAttribute.StringFromEnum(Attributes.salign));
            if (Attributes.wmode != FlashAttributes.enumWMode.Default) AddParameter(sbParams, "wmode", StringValueAttribute.StringFromEnum(Attributes.wmode));
            if (!string.IsNullOrEmpty(Attributes.bgcolor)) AddParameter(sbParams, "bgcolor", Attributes.bgcolor);
            // basepath is emitted under the key "base".
            if (!string.IsNullOrEmpty(Attributes.basepath)) AddParameter(sbParams, "base", Attributes.basepath);
            if (Attributes.swliveconnect != FlashAttributes.enumBoolean.Default) AddParameter(sbParams, "swliveconnect", StringValueAttribute.StringFromEnum(Attributes.swliveconnect));
            if (Attributes.devicefont != FlashAttributes.enumBoolean.Default) AddParameter(sbParams, "devicefont", StringValueAttribute.StringFromEnum(Attributes.devicefont));
            if (Attributes.allowscriptaccess != FlashAttributes.enumAllowScriptAccess.Default) AddParameter(sbParams, "allowscriptaccess", StringValueAttribute.StringFromEnum(Attributes.allowscriptaccess));
            if (Attributes.allowfullscreen != FlashAttributes.enumBoolean.Default) AddParameter(sbParams, "allowfullscreen", StringValueAttribute.StringFromEnum(Attributes.allowfullscreen));
            if (Attributes.seamlesstabbing != FlashAttributes.enumBoolean.Default) AddParameter(sbParams, "seamlesstabbing", StringValueAttribute.StringFromEnum(Attributes.seamlesstabbing));
            if (Attributes.allownetworking != FlashAttributes.enumNetworking.Default) AddParameter(sbParams, "allownetworking", StringValueAttribute.StringFromEnum(Attributes.allownetworking));
            // The prefix is inserted only after the entries are added, because AddParameter
            // decides whether to add ", " by checking sb.Length. With no options set, the result
            // is "var params = {};".
            sbParams.Insert(0, "var params = {");
            sbParams.Append("};");

            StringBuilder sbFlashvars = new StringBuilder();
            // Every flashvars entry is emitted without filtering, so Attributes.flashvars must not
            // be null.
            foreach (string param in Attributes.flashvars.Keys)
            {
                string value = Attributes.flashvars[param];
                AddParameter(sbFlashvars, param, value);
            }
            sbFlashvars.Insert(0, "var flashvars = {");
            sbFlashvars.Append("};");

            StringBuilder sbAttributes = new StringBuilder();
            if (!string.IsNullOrEmpty(Attributes.id)) AddParameter(sbAttributes, "id", Attributes.id);
            if (!string.IsNullOrEmpty(Attributes.name)) AddParameter(sbAttributes, "name", Attributes.name);
            if (Attributes.align != FlashAttributes.enumAlign.Default) AddParameter(sbAttributes, "align", StringValueAttribute.StringFromEnum(Attributes.align));
            // The container CSS class goes on the wrapper element, while FlashCssClass is passed
            // as "styleclass" in the attributes object.
            if (!string.IsNullOrEmpty(FlashCssClass)) AddParameter(sbAttributes, "styleclass", FlashCssClass);
            sbAttributes.Insert(0, "var attributes = {");
            sbAttributes.Append("};");

            StringBuilder sbFlash = new StringBuilder();
            sbFlash.Append(sbParams);
            sbFlash.Append(sbFlashvars);
            sbFlash.Append(sbAttributes);
            // Produces embedSWF(movie, containerId, width, height, version, ximovie, flashvars,
            // params, attributes), the argument order of swfobject's embedSWF.
            sbFlash.Append("swfobject.embedSWF(");
            sbFlash.Append("\"" + HttpUtility.JavaScriptStringEncode(Attributes.movie) + "\",");
            sbFlash.Append("\"" + container.ClientID + "\",");
            sbFlash.Append("\"" + HttpUtility.JavaScriptStringEncode(Attributes.width) + "\",");
            sbFlash.Append("\"" + HttpUtility.JavaScriptStringEncode(Attributes.height) + "\",");
            sbFlash.Append("\"" + HttpUtility.JavaScriptStringEncode(Attributes.version) + "\",");
            sbFlash.Append("\"" + HttpUtility.JavaScriptStringEncode(ximovie) + "\",flashvars,params,attributes);");

            script.Controls.Add(new LiteralControl(sbFlash.ToString()));
        }

        /// <summary>
        /// Adds one quoted "key":"value" pair, with ", " before every pair except the first. The
        /// value is URL-path-encoded and then JavaScript-encoded, so ("menu", "a b") on an empty
        /// builder yields "menu":"a%20b". It needs HttpContext.Current, so it only works during a
        /// request.
        /// </summary>
        private void AddParameter(StringBuilder sb, string param, string value)
        {
            if (sb.Length > 0) sb.Append(", ");
            sb.AppendFormat("\"{0}\":\"{1}\"", HttpUtility.JavaScriptStringEncode(param), HttpUtility.JavaScriptStringEncode(HttpContext.Current.Server.UrlPathEncode(value)));
        }
    }

    /// <summary>
    /// Attaches a string to an enum member; StringFromEnum reads it back.
    /// </summary>
    public class StringValueAttribute : System.Attribute
    {     
        private string _value = null;

        public StringValueAttribute(string value)
        {
            _value = value;
        }

        public string Value
        {
            get
            {
                return _value;
            }
        }

        static Hashtable _stringValues = new Hashtable();

        /// <summary>
        /// value.ToString() gives the member name, which is looked up as the enum's field. Returns
        /// null when that field has no StringValueAttribute.
        /// </summary>
        static StringValueAttribute[] GetStringValueAttributes(Type type, Enum value)
        {
            StringValueAttribute[] attribs = null;

            FieldInfo field = type.GetField(value.ToString());

            StringValueAttribute[] sharedAttribs = (field.GetCustomAttributes(typeof(StringValueAttribute), false) as StringValueAttribute[]);

            if ((sharedAttribs != null) && (sharedAttribs.Length > 0))
            {
                attribs = sharedAttribs;
            }
            return attribs;
        }

        /// <summary>
        /// Returns the first StringValueAttribute's Value for the member, or null when it has none.
        /// For example, enumFlashContainerTag.Span returns "span".
        /// </summary>
        public static string StringFromEnum(Enum value)
        {
            Type type = value.GetType();

            // For example, "FlashSolution.SWFObjectControl+enumFlashContainerTag_Span", since a
            // nested type's FullName uses '+'.
            string key = type.FullName + "_" + value.ToString();

            StringValueAttribute[] attribs = null;

            if (_stringValues.ContainsKey(key))
            {
                attribs = (_stringValues[key] as StringValueAttribute[]);
                _stringValues.Add(key, attribs);
            }
            else
            {
                attribs = GetStringValueAttributes(type, value);
            }

            string outputString = null;

            if ((attribs != null) && (attribs.Length > 0))
            {
                outputString = attribs[0].Value;
            }
            return outputString;
        }
    }

    /// <summary>
    /// A one-row header table with an expand/collapse image, a title link and an optional Help
    /// link. Callers put the section's content into the public div field control.
    /// </summary>
    public class EditorPartCollapsableTable : Table
    {
        public HtmlGenericControl control;

        public EditorPartCollapsableTable(EditorPart toolPart, string expandToolTip, string collapseToolTip, string displayText, string id, string helpurl)
            : base()
        {
            CellSpacing = 0;
            CellPadding = 0;
            Style.Add(HtmlTextWriterStyle.Width, "100%");

            // The table is added before the div, so the header renders above the content it
            // toggles.
            toolPart.Controls.Add(this);

            control = new HtmlGenericControl("div");
            // The id is used for the div, prefixes the child ids and forms part of a JavaScript
            // function name. It must therefore be usable in an identifier and unique within the
            // editor.
            control.ID = id;
            toolPart.Controls.Add(control);

            TableRow row = new TableRow();
            this.Controls.Add(row);

            TableCell cell = new TableCell();
            row.Controls.Add(cell);

            HyperLink imageAnchor = new HyperLink();
            imageAnchor.ID = id + "_IMAGEANCHOR";
            imageAnchor.Attributes.Add("onkeydown", "javascript:MSOMenu_KeyboardClick(this, 13, 32);");
            // The image anchor is in the tab order (0) and the text anchor is not (-1), so
            // keyboard focus stops once per header.
            imageAnchor.Attributes.Add("TabIndex", "0");
            imageAnchor.Style.Add(HtmlTextWriterStyle.Cursor, "hand");

            Image image = new Image();
            image.ID = id + "_IMAGE";

            HyperLink anchor = new HyperLink();
            anchor.Attributes.Add("onkeydown", "MSOMenu_KeyboardClick(this, 13, 32);");
            anchor.Attributes.Add("TabIndex", "-1");
            anchor.ID = id + "_ANCHOR";
            anchor.Style.Add(HtmlTextWriterStyle.Cursor, "hand");

            anchor.Text = " &nbsp;" + SPHttpUtility.HtmlEncode(displayText);

            Table table = new Table();
            TableRow trow = new TableRow();
            TableCell tcellLeft = new TableCell();
            TableCell tcellRight = new TableCell();
            table.Width = Unit.Percentage(100);
            table.CellSpacing = 0;
            table.CellPadding = 0;
            cell.Controls.Add(table);
            table.Controls.Add(trow);
            trow.Controls.Add(tcellLeft);
            trow.Controls.Add(tcellRight);

            HtmlGenericControl sectionContainerLeft = new HtmlGenericControl("div");
            sectionContainerLeft.Attributes.Add("class", "UserSectionTitle");
            tcellLeft.Controls.Add(sectionContainerLeft);
            sectionContainerLeft.Controls.Add(imageAnchor);
            imageAnchor.Controls.Add(new LiteralControl("&nbsp;"));
            imageAnchor.Controls.Add(image);
            imageAnchor.Controls.Add(new LiteralControl("&nbsp;"));
            sectionContainerLeft.Controls.Add(anchor);
            // The Help cell is filled only when helpurl is non-empty; the link opens it in a popup
            // window named STSHELP.
            if (!string.IsNullOrEmpty(helpurl))
            {

                HtmlGenericControl sectionContainerRight = new HtmlGenericControl("div");
                sectionContainerRight.Attributes.Add("class", "UserSectionTitle");
                tcellRight.Controls.Add(sectionContainerRight);
                tcellRight.HorizontalAlign = HorizontalAlign.Left;

                HyperLink helplink = new HyperLink();
                helplink.NavigateUrl ="javascript:var wndHelp=window.open('" + helpurl + "', \"STSHELP\",\"height=500,location=no,menubar=no,resizable=yes,scrollbars=yes,status=no,toolbar=no,width=475\");wndHelp.focus();";
                helplink.Text = "Help";
                sectionContainerRight.Controls.Add(helplink);
            }
            imageAnchor.Attributes.Add("name", imageAnchor.ClientID);
            image.Attributes.Add("name", image.ClientID);

            string functionNameFormat = "mso_onclick{0}";

            CultureInfo invariantCulture = CultureInfo.InvariantCulture;

            // For id "moviesectiontable" this defines mso_onclickmoviesectiontable(), which passes
            // the div, image and anchor client ids, both tooltips and the image anchor id to
            // MSOTlPn_ToggleDisplay. The doubled braces are escapes for string.Format.
            string onClickFunctionCode = string.Format(invariantCulture, 
                "function mso_onclick{0}() {{ MSOTlPn_ToggleDisplay('{1}', '{2}', '{3}', '{4}', '{5}', '{6}'); }}", 
                id, 
                SPHttpUtility.EcmaScriptStringLiteralEncode(control.ClientID), 
                SPHttpUtility.EcmaScriptStringLiteralEncode(image.ClientID), 
                SPHttpUtility.EcmaScriptStringLiteralEncode(anchor.ClientID), 
                SPHttpUtility.EcmaScriptStringLiteralEncode(expandToolTip), 
                SPHttpUtility.EcmaScriptStringLiteralEncode(collapseToolTip), 
                SPHttpUtility.EcmaScriptStringLiteralEncode(imageAnchor.ClientID));

            // Registered under this type with the function name as key, so repeating an id on a
            // page emits the function only once.
            toolPart.Page.ClientScript.RegisterClientScriptBlock(GetType(), string.Format(invariantCulture, functionNameFormat, id), onClickFunctionCode, true);
            imageAnchor.Attributes.Add("onclick", "javascript:" + string.Format(invariantCulture, functionNameFormat, id) + "();");
            anchor.Attributes.Add("onclick", "javascript:" + string.Format(invariantCulture, functionNameFormat, id) + "();");
            anchor.Attributes.Add("title", expandToolTip);
            image.Attributes.Add("alt", expandToolTip);
            // The section starts collapsed: it shows the expand tooltip and the TPMax2 image, and
            // the content div is hidden.
            image.ImageUrl = "/_layouts/images/TPMax2.gif";
            control.Style.Add(HtmlTextWriterStyle.Display, "none");
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }
    }

    /// <summary>
    /// A full-width table with no padding, spacing or border, used to hold the section rows.
    /// </summary>
    public class EditorPartTable : Table
    {
        public EditorPartTable()
            : base()
        {
            Width = Unit.Percentage(100);
            CellPadding = 0;
            CellSpacing = 0;
            BorderWidth = 0;
        }
    }

    public class EditorPartSection : TableRow
    {
        public EditorPartSection()
            : base()
        {
        }
    }

    /// <summary>
    /// Wraps one control in a "UserSectionHead" label panel, a "UserSectionBody"/"UserControlGroup"
    /// body and a "UserDottedLine" divider.
    /// </summary>
    public class EditorPartControlCell : TableCell
    {
        public Label label = null;
        public Panel header = null;
        public Panel body = null;
        public Panel group = null;

        public EditorPartControlCell(Control control, string labelText, string toolTipText)
            : base()
        {
            // Empty text is rejected as well as null, so every section needs a non-empty
            // description passed through to this cell.
            if (string.IsNullOrEmpty(toolTipText)) throw new ArgumentNullException("toolTipText");
            if (string.IsNullOrEmpty(labelText)) throw new ArgumentNullException("labelText");
            header = new Panel();
            Controls.Add(header);
            header.CssClass = "UserSectionHead";
            label = new Label();
            header.Controls.Add(label);
            label.Text = labelText;
            label.AssociatedControlID = control.ID;
            if (!string.IsNullOrEmpty(toolTipText))
            {
                label.ToolTip = toolTipText;
            }

            body = new Panel();
            body.CssClass = "UserSectionBody";
            Controls.Add(body);
            group = new Panel();
            body.Controls.Add(group);
            group.CssClass = "UserControlGroup";
            // The wrapped control's parent becomes the group panel, which
            // EditorPartTextboxWithBuilderSection relies on.
            group.Controls.Add(control);

            Panel spacingCell = new Panel();
            Controls.Add(spacingCell);
            spacingCell.CssClass = "UserDottedLine";
        }
    }

    public class EditorPartBooleanSection : TableRow
    {
        public CheckBox checkbox = null;
        public TableCell cell = null;
        public EditorPartBooleanSection(string id, string name, string description)
            : base()
        {
            // The id and name are checked here; the description is checked by
            // EditorPartControlCell.
            if (string.IsNullOrEmpty(id)) throw new ArgumentNullException("id");
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            checkbox = new CheckBox();
            checkbox.ID = id;
            checkbox.CssClass = "UserInput";
            checkbox.Width = Unit.Percentage(100);
            cell = new EditorPartControlCell(checkbox, name, description);
            Cells.Add(cell);
        }
    }

    public class EditorPartTextboxSection : TableRow
    {
        public TextBox textbox = null;
        public TableCell cell = null;
        public EditorPartTextboxSection(string id, string name, string description)
            : base()
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentNullException("id");
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            textbox = new TextBox();
            textbox.ID = id;
            textbox.CssClass = "UserInput";
            textbox.Width = Unit.Percentage(100);
            cell = new EditorPartControlCell(textbox, name, description);
            Cells.Add(cell);
        }
    }

    public class EditorPartAssetUrlSelectorSection : TableRow
    {
        public TextBox textbox = null;
        public AssetUrlSelector selector = null;
        public TableCell cell = null;
        public EditorPartAssetUrlSelectorSection(string id, string name, string description)
            : base()
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentNullException("id");
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            // The cell labels a placeholder that holds the textbox followed by the selector.
            PlaceHolder ph = new PlaceHolder();
            cell = new EditorPartControlCell(ph, name, description);
            Cells.Add(cell);
            textbox = new TextBox();
            ph.Controls.Add(textbox);
            selector = new AssetUrlSelector();
            selector.ID = id;
            // The selector's own URL box is hidden; the sibling textbox is used instead, and
            // ApplyChanges reads that textbox.
            selector.AssetUrlTextBoxVisible = false;
            ph.Controls.Add(selector);
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Set at pre-render, once the textbox is in the page tree, so the picker targets the
            // textbox's final client id.
            selector.AssetUrlClientID = textbox.ClientID;

            base.OnPreRender(e);
        }

    }

    public class EditorPartTextboxWithBuilderSection : TableRow
    {
        public TextBox textbox = null;
        public TableCell cell = null;
        public HtmlInputButton button = null;
        public EditorPartTextboxWithBuilderSection(string id, string name, string description)
            : base()
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentNullException("id");
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            textbox = new TextBox();
            // For example, "althtml" gives "althtml_EDITOR", and the button below becomes
            // "althtml_EDITOR_builder".
            textbox.ID = id + "_EDITOR";
            cell = new EditorPartControlCell(textbox, name, description);
            Cells.Add(cell);

            button = new HtmlInputButton();
            button.ID = textbox.ID + "_builder";
            // Inserts the button right after the textbox in the group panel. This must follow the
            // EditorPartControlCell constructor, because textbox.Parent is null until then.
            textbox.Parent.Controls.AddAt(textbox.Parent.Controls.IndexOf(textbox) + 1, button);

            textbox.CssClass = "UserInput";
            textbox.Width = Unit.Pixel(176);
            button.Value = "...";
            button.Attributes.Add("title", "Click to use builder");
            button.Attributes.Add("class", "ms-PropGridBuilderButton");
            button.Attributes.Add("onfocusout", "this.style.display='none';");
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Focusing the textbox shows the builder button, and clicking the button opens
            // zoombldr.aspx as a 430×340 dialog on the textbox.
            textbox.Attributes.Add("onfocusin", string.Format("MSOPGrid_BuilderVisible({0})", button.ClientID));
            textbox.Attributes.Add("ondeactivate", string.Format("MSOTlPn_prevBuilder={0};", button.ClientID));
            button.Attributes.Add("onclick",
                string.Format("javascript:MSOPGrid_doBuilder('/_layouts/zoombldr.aspx?culture=en-US', {0}, 'dialogHeight:340px;dialogWidth:430px;help:no;status:no;resizable:yes')", 
                textbox.ClientID));

            base.OnPreRender(e);
        }
    }

}
