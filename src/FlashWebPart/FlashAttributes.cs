/*
 * Maps enum members to display strings through a StringValue attribute read by reflection, and
 * caches the result per enum type and member. It also defines the option enums and public fields
 * of a Flash object/embed, where each enum's Default member carries null. The editor part turns
 * the FlashVars dictionary of a FlashWebPart into one multi-line key=value text box and back.
 * SyncChanges fills the box from the dictionary, and ApplyChanges parses the box and replaces the
 * whole dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web;
using System.IO;

namespace FlashSolution
{
    #region FlashAttributes

    // Class to allow for attaching a string value to an enumerator
    public class StringValueAttribute : System.Attribute
    {
        /// <summary>
        /// Holds the string attached to an enum member; null is allowed and is what every Default
        /// member in this file carries.
        /// </summary>
        private string _value = null;

        public StringValueAttribute(string value)
        {
            this._value = value;
        }

        public string Value
        {
            get
            {
                return _value;
            }
        }

        /// <summary>
        /// Expects value to be a named member of type: ToString() gives the member name, which is
        /// used to look up the enum's public static field and read its StringValue attributes.
        /// </summary>
        private static StringValueAttribute[] GetStringValueAttributes(Type type, Enum value)
        {
            StringValueAttribute[] attributes = null;

            var fieldInfo = type.GetField(value.ToString());

            StringValueAttribute[] attribArray = fieldInfo.GetCustomAttributes(typeof(StringValueAttribute), false) as StringValueAttribute[];
            // An empty attribute array is turned into null, so callers only ever see null or a
            // non-empty array.
            if (attribArray != null && attribArray.Length > 0) attributes = attribArray;

            return attributes;
        }

        /// <summary>
        /// Cache shared by all callers, keyed by enum type and member; a null result (no attribute)
        /// is stored too, so each member is reflected at most once per key.
        /// </summary>
        private static Hashtable _stringValues = new Hashtable();

        // Return: The string value of an enumerator
        public static string StringFromEnum(Enum value)
        {
            Type type = value.GetType();
            // Example: FlashAttributes.enumScale.NoScale gives the key
            // "FlashSolution.FlashAttributes+enumScale_NoScale", since FullName writes nested
            // types with '+'.
            string key = type.FullName + "_" + value.ToString();
            StringValueAttribute[] attribs = null;
            // ContainsKey is checked rather than a null lookup, because a cached entry may itself
            // be null.
            if (_stringValues.ContainsKey(key))
            {
                attribs = _stringValues[key] as StringValueAttribute[];
            }
            else
            {
                attribs = GetStringValueAttributes(type, value);
                // Save for later use
                _stringValues[key] = attribs;
            }

            string stringValue = null;
            // Only the first attribute is used; e.g. enumScale.NoScale yields "noscale", while any
            // Default member or an unattributed member yields null.
            if (attribs != null && attribs.Length > 0) stringValue = attribs[0].Value;
            return stringValue;
        }
    }

    /// <summary>
    /// Edits FlashWebPart.FlashAttributes.flashvars as plain text, one key=value pair per line.
    /// </summary>
    public class FlashVarsEditorPart : EditorPart
    {
        private TextBox textbox = null;

        public FlashVarsEditorPart()
        {
            this.ID = "FlashVarsEditorPart";
        }

        /// <summary>
        /// The text box is created here and read by the other methods, so each of them calls
        /// EnsureChildControls first.
        /// </summary>
        protected override void CreateChildControls()
        {
            this.Title = "FlashVars";

            textbox = new TextBox();
            textbox.TextMode = TextBoxMode.MultiLine;
            textbox.Rows = 6;
            Controls.Add(textbox);
        }

        /// <summary>
        /// Splits each line at the first '=' only, so "url=a=b" gives key "url" and value "a=b".
        /// Both parts are trimmed. Lines without '=' are skipped, and a repeated key keeps the
        /// value from its last line.
        /// </summary>
        private Dictionary<string, string> GetTextboxText()
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            StringReader reader = new StringReader(textbox.Text);
            string line = reader.ReadLine();
            while (line != null)
            {
                string[] splitLine = line.Split(new char[] { '=' }, 2);
                if (splitLine.Length == 2)
                {
                    string key = splitLine[0].Trim();
                    string value = splitLine[1].Trim();
                    dictionary[key] = value;
                }
                line = reader.ReadLine();
            }

            return dictionary;
        }

        public override bool ApplyChanges()
        {
            EnsureChildControls();

            // Both checks guard against being attached to a part of another type or running before
            // the text box exists; in either case nothing changes.
            FlashWebPart flashWebPart = WebPartToEdit as FlashWebPart;
            if (flashWebPart != null && textbox != null)
            {
                // Assigns a new dictionary rather than merging, so keys whose lines were deleted
                // from the box are dropped from the part.
                flashWebPart.FlashAttributes.flashvars = GetTextboxText();
            }

            // Returns true whether or not anything was applied.
            return true;
        }

        public override void SyncChanges()
        {
            EnsureChildControls();

            FlashWebPart flashWebPart = WebPartToEdit as FlashWebPart;
            if (flashWebPart != null && textbox != null)
            {
                StringBuilder builder = new StringBuilder();

                foreach (KeyValuePair<string, string> entry in flashWebPart.FlashAttributes.flashvars)
                {
                    // Writes pairs in the dictionary's enumeration order; parsing this text back
                    // restores the same pairs, apart from trimmed whitespace and keys that contain
                    // '='.
                    builder.AppendLine(entry.Key + "=" + entry.Value);
                }

                textbox.Text = builder.ToString();
            }
        }
    }

    /// <summary>
    /// Plain data holder: enum fields start at Default, and StringFromEnum turns Default into null
    /// while other members give their attribute text.
    /// </summary>
    public class FlashAttributes
    {
        /// <summary>
        /// Default maps to null; the other members map to the text "True" or "False".
        /// </summary>
        public enum enumBoolean
        {
            [StringValue(null)]
            Default,
            [StringValue("True")]
            True,
            [StringValue("False")]
            False
        }

        public enum enumScale
        {
            [StringValue(null)]
            Default,
            [StringValue("ShowAll")]
            ShowAll,
            [StringValue("NoBorder")]
            NoBorder,
            [StringValue("ExactFit")]
            ExactFit,
            [StringValue("noscale")]
            NoScale
        }

        public enum enumWMode
        {
            [StringValue(null)]
            Default,
            [StringValue("Window")]
            Window,
            [StringValue("Opaque")]
            Opaque,
            [StringValue("Transparent")]
            Transparent
        }

        public enum enumAlign
        {
            [StringValue(null)]
            Default,
            [StringValue("left")]
            Left,
            [StringValue("top")]
            Top,
            [StringValue("right")]
            Right,
            [StringValue("bottom")]
            Bottom,
            [StringValue("middle")]
            Middle
        }

        /// <summary>
        /// Codes combine single side letters, e.g. TopLeft gives "TL".
        /// </summary>
        public enum enumSAlign
        {
            [StringValue(null)]
            Default,
            [StringValue("L")]
            Left,
            [StringValue("T")]
            Top,
            [StringValue("R")]
            Right,
            [StringValue("B")]
            Bottom,
            [StringValue("TL")]
            TopLeft,
            [StringValue("TR")]
            TopRight,
            [StringValue("BL")]
            BottomLeft,
            [StringValue("BR")]
            BottomRight
        }

        public enum enumQuality
        {
            [StringValue(null)]
            Default,
            [StringValue("Low")]
            Low,
            [StringValue("AutoLow")]
            Autolow,
            [StringValue("AutoHigh")]
            Autohigh,
            [StringValue("Medium")]
            Medium,
            [StringValue("High")]
            High,
            [StringValue("Best")]
            Best
        }

        public enum enumAllowScriptAccess
        {
            [StringValue(null)]
            Default,
            [StringValue("sameDomain")]
            SameDomain,
            [StringValue("Never")]
            Never,
            [StringValue("Always")]
            Always
        }

        public enum enumNetworking
        {
            [StringValue(null)]
            Default,
            [StringValue("all")]
            All,
            [StringValue("internal")]
            Internal,
            [StringValue("none")]
            None
        }

        /// <summary>
        /// No initializer, so both start as null.
        /// </summary>
        public string width;
        public string height;

        // The min Flash Player version to use.
        public string version = "6.0.29.0";

        // URL to load.
        public string movie = null;

        // Set the id of the object/embed.
        public string id = null;

        // Set the name of the object/embed.
        public string name = null;

        /// <summary>
        /// Starts at Default, which StringFromEnum turns into null.
        /// </summary>
        public enumBoolean swliveconnect = enumBoolean.Default;

        // Play on load.
        public enumBoolean play = enumBoolean.Default;

        // Loop animation?
        public enumBoolean loop = enumBoolean.Default;

        // Show the Flash context menu?
        // True will show full menu, False will hide the menu, keeping only the About option.
        public enumBoolean menu = enumBoolean.Default;

        /// <summary>
        /// Members map to strings such as "AutoLow" or "Best", with Default mapping to null.
        /// </summary>
        public enumQuality quality = enumQuality.Default;

        public enumScale scale = enumScale.Default;

        public enumAlign align = enumAlign.Default;

        public enumSAlign salign = enumSAlign.Default;

        public enumWMode wmode = enumWMode.Default;

        public string bgcolor = null;

        /// <summary>
        /// Defaults to null like the other string options.
        /// </summary>
        public string basepath = null;

        // Flash variables in "key=value" format
        // Eg: flashvars.Add("key", "value");
        public Dictionary<string, string> flashvars = new Dictionary<string, string>();

        // Override the fonts present inside the Flash file and use safe fonts instead.
        public enumBoolean devicefont = enumBoolean.Default;

        /// <summary>
        /// SameDomain maps to "sameDomain", matching the attribute text rather than the member
        /// name.
        /// </summary>
        public enumAllowScriptAccess allowscriptaccess = enumAllowScriptAccess.Default;

        // Let the browser set the proper tab-order for the Flash file.
        public enumBoolean seamlesstabbing = enumBoolean.Default;

        // Allow FullScreen mode?
        public enumBoolean allowfullscreen = enumBoolean.Default;

        // Controls what network APIs have access to the Flash file.
        public enumNetworking allownetworking = enumNetworking.Default;

        /// <summary>
        /// sHeight and sWidth are separate from height and width and default to null.
        /// </summary>
        public string sHeight = null;

        public string sWidth = null;
    }

    #endregion
};
