/*
 * Web part that shows one SharePoint list item rendered by an XSLT file. CreateChildControls takes
 * the item from ListItemUrl, or the page's context item when ListItemUrl is empty.
 * CreateOutputControl then loads the stylesheet at XSLTLink, transforms the item through
 * XSLTHelper with web part settings as parameters, and stores the text in _partContent. That text
 * is added as a literal, or parsed into server controls when it contains runat="server".
 * CreateEditorParts supplies editors for the three shared properties, and HandleError sends
 * failures to a hidden label, the trace and the event log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;
using System.Text;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Publishing;
using System.Security.Permissions;
using System.IO;
using System.Xml.Xsl;
using Microsoft.SharePoint.Security;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace XSLTListitemWebPart
{
    [Guid("ed3e302f-dd66-420f-910b-1a2254a4651e")]
    [SupportsAttributeMarkup(true)]
    [ParseChildren(true)]
    public class XSLTListitemWebPartFeature : Microsoft.SharePoint.WebPartPages.WebPart
    {
        private string _partContent;

        /// <summary>
        /// These Register directives are placed in front of the markup before ParseControl, so tags
        /// with the SharePoint prefix in the XSLT output resolve to controls.
        /// </summary>
        protected string[] _assemblyReferences = { "<%@ Register TagPrefix=\"SharePoint\" Namespace=\"Microsoft.Sharepoint.WebControls\" Assembly=\"Microsoft.SharePoint, Version=12.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c\" %>" };

        public XSLTListitemWebPartFeature()
            : base()
        {
            // With ExportMode All, every property, including the three below, is written when the
            // web part is exported.
            this.ExportMode = WebPartExportMode.All;
        }

        private static Regex _runatCheck = null;

        private Regex RunatChecker
        {
            get
            {
                // The regex is created on first use and shared by all instances. It matches only
                // the exact text runat="server" with double quotes, ignoring case, so
                // runat='server' is not detected and that output is added as plain text.
                if (_runatCheck == null)
                {
                    _runatCheck = new Regex("runat=\"server\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                }
                return _runatCheck;
            }
        }

        private string _listItemUrl, _renderTemplateName, _xsltLink;

        /// <summary>
        /// WebBrowsable(false) keeps these properties out of the default property grid; they are
        /// edited through the parts from CreateEditorParts. Shared scope stores one value for all
        /// users.
        /// </summary>
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string ListItemUrl
        {
            get { return _listItemUrl; }
            set { _listItemUrl = value; }
        }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string RenderTemplateName
        {
            get { return _renderTemplateName; }
            set { _renderTemplateName = value; }
        }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string XSLTLink
        {
            get { return _xsltLink; }
            set { _xsltLink = value; }
        }

        private void HandleError(string Message, Exception ex)
        {
            // Set the message on the output control and trace it with the full exception.
            string FullMessage = this.GetType().Name + ": " + Message + System.Environment.NewLine + ex.ToString();
            // The label is hidden with display:none, so the message appears in the page source but
            // not on screen. The event log entry uses the type's full name as its source and is
            // written under elevated privileges.
            Label errorLabel = new Label();
            errorLabel.Style["display"] = "none";
            errorLabel.Text = FullMessage;
            this.Controls.Add(errorLabel);
            Trace.WriteLine(FullMessage);
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                System.Diagnostics.EventLog.WriteEntry(this.GetType().FullName, FullMessage, EventLogEntryType.Error);
            });
        }

        private void CreateOutputControl(SPListItem listitem)
        {
            SPSite CurrentSite = null;
            SPSite ParentSite = null;
            SPWeb ParentWeb = null;

            try
            {
                // A separate SPSite is opened from the current site's ID and disposed in the
                // finally block.
                CurrentSite = new SPSite(SPContext.Current.Site.ID);

                string Xslt = null;
                try
                {
                    // The stylesheet is found by getting the folder at XSLTLink from the root web
                    // and reading the file through that folder's ParentWeb. On failure Xslt stays
                    // null, nothing is transformed and _partContent is not set.
                    SPFolder xsltFolder = CurrentSite.RootWeb.GetFolder(XSLTLink);
                    Xslt = xsltFolder.ParentWeb.GetFileAsString(XSLTLink);
                }
                catch (Exception ex) { HandleError(string.Format("Error when retrieving XSLT from url '{0}'", XSLTLink), ex); }

                // a list with just one entry
                List<SPListItem> listitems = new List<SPListItem>();
                // A null item gives an empty list, which XSLTHelper turns into a <nolistitems/>
                // document.
                if (listitem != null)
                    listitems.Add(listitem);

                // render
                if (!string.IsNullOrEmpty(Xslt))
                {
                    try
                    {
                        // Pass server control settings to some XSLT variables that can be used if needed
                        StringWriter sw = new StringWriter();
                        XsltArgumentList args = new XsltArgumentList();
                        // Every parameter is added in the empty namespace, so a stylesheet reads
                        // it as an xsl:param of the same name; null settings are passed as empty
                        // strings.
                        args.AddParam("WebPartUniqueID", "", this.UniqueID != null ? this.UniqueID : string.Empty);
                        args.AddParam("WebPartClientID", "", this.ClientID != null ? this.ClientID : string.Empty);
                        // Only set for WebPart.  For Control use the getter from IWebActionable
                        args.AddParam("WebPartStorageKey", "", this.StorageKey);
                        args.AddParam("WebPartWidth", "", this.Width != null ? this.Width : string.Empty);
                        args.AddParam("WebPartHeight", "", this.Height != null ? this.Height : string.Empty);
                        args.AddParam("WebPartDisplayTitle", "", this.DisplayTitle != null ? this.DisplayTitle : string.Empty);
                        args.AddParam("WebPartSubtitle", "", this.Subtitle != null ? this.Subtitle : string.Empty);
                        args.AddParam("WebPartTitle", "", this.Title != null ? this.Title : string.Empty);
                        args.AddParam("WebPartZoneID", "", this.ZoneID != null ? this.ZoneID : string.Empty);
                        args.AddParam("RenderTemplateName", "", this.RenderTemplateName != null ? this.RenderTemplateName : string.Empty);

                        XSLTHelper.Transform(Xslt, listitems, args, sw);

                        _partContent = sw.ToString();
                        // get rid of all the namespace declarations as that caused an error when using the ParseControl method
                        Regex tags = new Regex(@"<[^>]*((xmlns(:\w+)?)|(xsi(:\w+)?))\s*=\s*(""[^""]*"")[^>]*>");
                        Regex nms = new Regex(@"((xmlns(:\w+)?)|(xsi(:\w+)?))\s*=\s*(""[^""]*"")");
                        Match match = tags.Match(_partContent);
                        // Each pass replaces every copy of the matched tag text, and the search
                        // restarts on the new string until no tag with such an attribute remains.
                        while (match.Success)
                        {
                            _partContent = _partContent.Replace(match.Value, nms.Replace(match.Value, ""));
                            match = tags.Match(_partContent);
                        }
                    }
                    catch (Exception ex)
                    {
                        // If XSLTHelper.Transform throws, _partContent is not assigned and the
                        // part renders nothing besides the error label.
                        HandleError(string.Format("Error when doing transformation with XSLT from url '{0}' on ListItem from url '{1}'", XSLTLink, ListItemUrl), ex);
                    }
                }
            }
            catch (Exception ex) { HandleError("Error", ex); }
            finally
            {
                if (CurrentSite != null)
                    CurrentSite.Dispose();
                if (ParentWeb != null)
                    ParentWeb.Dispose();
                if (ParentSite != null)
                    ParentSite.Dispose();
            }
        }

        protected override void CreateChildControls()
        {
            // Nothing is rendered unless XSLTLink is set and a SharePoint context exists.
            if ((!string.IsNullOrEmpty(XSLTLink)) && (!(SPContext.Current == null)))
            {
                SPListItem listitem = null;
                SPSite parentSite = null;
                SPWeb parentWeb = null;
                
                // with relative url in SharePoint, direct access is not always possible; the current user might not 
                // have access to the given url while the web part still has to show it. Therefore we run this part
                // under elevated privileges
                if ((!string.IsNullOrEmpty(ListItemUrl)))
                {
                    // ListItemUrl is combined with the root web's URL to open the site and web
                    // that contain the item, and GetListItem then looks the item up by
                    // ListItemUrl. Failures are reported and leave listitem null.
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                        {
                            string Url = SPUrlUtility.CombineUrl(site.RootWeb.Url, ListItemUrl);
                            try
                            {
                                // the item's site and web stay open until it is transformed
                                parentSite = new SPSite(Url);
                                parentWeb = parentSite.OpenWeb();
                                listitem = parentWeb.GetListItem(ListItemUrl);
                            }
                            catch (Exception ex) { HandleError(string.Format("Error when retrieving ListItem from Url '{0}' ({1})", ListItemUrl, Url), ex); }
                        }
                    });
                }
                else
                {
                    // On a page that is not a list item this is null, which leads to the
                    // <nolistitems/> case.
                    listitem = SPContext.Current.ListItem;
                }
                // CreateOutputControl also runs elevated, so the stylesheet and the item's fields
                // are read with elevated rights.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    CreateOutputControl(listitem);
                });
                // These are disposed only after the transformation, because listitem was obtained
                // from parentWeb.
                if (parentWeb != null) parentWeb.Dispose();
                if (parentSite != null) parentSite.Dispose();

                // _partContent is null when no stylesheet was loaded or the transformation failed;
                // any error labels from HandleError stay in Controls.
                if (this._partContent == null)
                    return;

                if (!RunatChecker.IsMatch(_partContent))
                {
                    // A Literal writes the transformed text as it is, without parsing.
                    Literal literal = new Literal();
                    literal.Text = this._partContent;
                    this.AddParsedSubObject(literal);
                }
                else
                {
                    if ((this._assemblyReferences != null) && (this._partContent != null))
                    {
                        // The Register directives go in front of the content so ParseControl knows
                        // the SharePoint tag prefix.
                        StringBuilder content = new StringBuilder();
                        for (int i = 0; i < this._assemblyReferences.Length; i++)
                        {
                            content.Append(this._assemblyReferences[i]);
                        }
                        content.Append(this._partContent);
                        this._partContent = content.ToString();
                    }
                    // ParseControl builds a control tree from the markup; parse errors are not
                    // caught here and propagate out of CreateChildControls.
                    Control ctl = this.Page.ParseControl(this._partContent);
                    this.AddParsedSubObject(ctl);
                }
            }
        }


        public override EditorPartCollection CreateEditorParts()
        {
            // Two URL editor parts are created, for ListItemUrl and XSLTLink. Each shows the asset
            // picker button, disallows external URLs, and gets an ID built from this web part's ID
            // so the two IDs differ.
            AssetUrlSelectorEditorPart webUrlEditorPart = new AssetUrlSelectorEditorPart("ListItemUrl", "Select listitem to display");
            webUrlEditorPart.Description = "A relative Url referencing the listitem which data needs to be displayed";
            webUrlEditorPart.AssetPickerButtonVisible = true;
            webUrlEditorPart.UseImageAssetPicker = false;
            webUrlEditorPart.AllowExternalUrls = false;
            webUrlEditorPart.ID = this.ID + "_ListItemUrl";

            List<EditorPart> editorParts = new List<EditorPart>();
            editorParts.Add(webUrlEditorPart);

            webUrlEditorPart = new AssetUrlSelectorEditorPart("XSLTLink", "Select XSLT for rendering");
            webUrlEditorPart.Description = "A relative Url referencing the XSLT to be used for rendering";
            webUrlEditorPart.AssetPickerButtonVisible = true;
            webUrlEditorPart.UseImageAssetPicker = false;
            webUrlEditorPart.AllowExternalUrls = false;
            webUrlEditorPart.ID = this.ID + "_XSLTLink";
            editorParts.Add(webUrlEditorPart);

            // RenderTemplateEditorPart lists the template names from the XSLTLink stored on this
            // web part. The custom parts are combined with the base class's editor parts.
            editorParts.Add(new RenderTemplateEditorPart());

            return new EditorPartCollection(base.CreateEditorParts(), editorParts);
        }
    }
}
