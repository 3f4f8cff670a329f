/*
 * SharePoint web part that loads a user control from a configured URL and sets its properties from
 * name/value strings kept in a dictionary. The dictionary is persisted through the PropertyValues
 * string, which serializes it to and from a small XML document. It is edited by the editor part
 * that CreateEditorParts adds next to the default ones. Reading hostedcontrol calls
 * EnsureChildControls, which loads the control, applies each stored value by reflection and adds
 * it to the web part, or shows the exception message instead if loading fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using System.ComponentModel;
using System.Reflection;
using System.Collections.Generic;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;


namespace UserControlHostingWebPartSolution
{
    [Guid("ed3e0acc-e13e-4545-9184-e7a5af415a28")]
    public class UserControlHostingWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        Control _hostedcontrol;

        /// <summary>
        /// Makes sure CreateChildControls has run, so the editor part gets the loaded control, or
        /// null when the URL is empty or loading failed.
        /// </summary>
        public Control hostedcontrol
        {
            get
            {
                EnsureChildControls();
                return _hostedcontrol;
            }
        }

        /// <summary>
        /// Returns the field itself, so the editor part and the PropertyValues setter clear and
        /// refill the same dictionary this part reads.
        /// </summary>
        public Dictionary<string, string> PropertyValuesCollection
        {
            get 
            {
                return _PropertyValuesCollection;
            }
        }

        private Dictionary<string, string> _PropertyValuesCollection = new Dictionary<string, string>();

        #region WebPart Properties

        string _userControlUrl;
        string _userControlType;

        [WebDescription("The URL referencing the UserControl to be hosted")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [Category("UserControl")]
        [WebDisplayName("UserControl URL")]
        public string UserControlUrl
        {
            get
            {
                return _userControlUrl;
            }

            set
            {
                _userControlUrl = value;
            }
        }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string UserControlType
        {
            get
            {
                return _userControlType;
            }
            set
            {
                _userControlType = value;
            }
        }

        /// <summary>
        /// The dictionary is personalized as one string. For example, Title="Hi" is written as
        /// &lt;Properties&gt;&lt;Property Name="Title"&gt;Hi&lt;/Property&gt;&lt;/Properties&gt;.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)] 
        [WebBrowsable( false )]
        public string PropertyValues
        {
            get
            {
                XmlDocument doc = new XmlDocument();
                XmlNode xroot = doc.AppendChild(doc.CreateElement("Properties"));                 

                foreach (KeyValuePair<string, string> kvp in PropertyValuesCollection)
                {
                    XmlNode xn= xroot.AppendChild(doc.CreateElement("Property"));
                    XmlAttribute xa=xn.Attributes.Append(doc.CreateAttribute("Name")); //Create an attribute
                    xa.Value=kvp.Key;
                    xn.InnerText = kvp.Value;
                }
                return doc.OuterXml;
            }
            set
            {
                // The setter replaces the whole dictionary. LoadXml throws on malformed text, and
                // a Property element without a Name attribute or a repeated name throws partway,
                // leaving the earlier entries in place.
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(value);

                PropertyValuesCollection.Clear();

                foreach (XmlNode xn in doc.SelectNodes("Properties/Property"))
                {
                    string key = xn.Attributes["Name"].Value;
                    string val = xn.InnerText;

                    PropertyValuesCollection.Add(key, val);
                }
            }
        }

        #endregion

        public UserControlHostingWebPart()
        {
            // Lets all personalizable properties, including PropertyValues, be exported with the
            // web part.
            this.ExportMode = WebPartExportMode.All;
        }

        protected override void CreateChildControls()
        {
            // With an empty URL nothing is loaded and _hostedcontrol stays null.
            if (!String.IsNullOrEmpty(this.UserControlUrl))
            {
                try
                {
                    _hostedcontrol = this.Page.LoadControl(this.UserControlUrl);
                    
                    // Loop through our personalized parameter collections and try to populate the corresponding properties
                    foreach (KeyValuePair<string, string> kvp in PropertyValuesCollection)
                    {
                        try
                        {
                            // Each entry is converted on its own: enums by name through
                            // Enum.Parse, and other types through Convert.ChangeType, so "42" for
                            // an int property becomes 42. An unknown name, where GetProperty
                            // returns null, or a failed conversion skips only that entry.
                            Type t = hostedcontrol.GetType();
                            PropertyInfo pi = t.GetProperty(kvp.Key);

                            object o = pi.PropertyType.IsEnum ? Enum.Parse(pi.PropertyType, kvp.Value) : Convert.ChangeType(kvp.Value, pi.PropertyType);

                            pi.SetValue(hostedcontrol, o, null);
                        }
                        catch
                        {
                        }
                    }

                    // The control is added only after its properties are set, so the values are in
                    // place before it joins the control tree.
                    this.Controls.Add(hostedcontrol);
                }
                catch (Exception ex)
                {
                    // If loading fails, a label with the HTML-encoded exception message is shown
                    // in place of the control.
                    Label errorLabel = new Label();
                    errorLabel.Text = HttpUtility.HtmlEncode(ex.Message);
                    this.Controls.Add(errorLabel);
                }
            }
        }

        public override EditorPartCollection CreateEditorParts()
        {
            UserControlHostingParametersEditorPart ucParametersEditorPart = new UserControlHostingParametersEditorPart();
            EditorPartCollection basePartCollection = base.CreateEditorParts();
            // Returns the base editor parts plus one UserControlHostingParametersEditorPart.
            return new EditorPartCollection(basePartCollection, new object[] { ucParametersEditorPart });
        }
    }
}
