/*
 * Editor part that lets the user choose which named template of the web part's XSLT is used for
 * rendering. CreateChildControls reads the stylesheet at the web part's XSLTLink and lists its
 * top-level template names in a drop-down inside a collapsible section. SyncChanges selects the
 * stored RenderTemplateName, and ApplyChanges writes the selected value back to the web part.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;

namespace XSLTListitemWebPart
{
    /// <summary>
    /// EditorPart for editing the rendertemplate that must be used with Xslt transformation.
    /// </summary>
    public class RenderTemplateEditorPart : EditorPart
    {
        protected DropDownList ddlRenderTemplate;
        protected CheckBox cbRenderTemplateOverride;

        public RenderTemplateEditorPart()
        {
            this.ID = "RenderTemplateEditorPart";
        }

        protected override void CreateChildControls()
        {
            // WebPartToEdit is cast directly, so this editor part works only when it edits an
            // XSLTListitemWebPartFeature; any other web part throws an InvalidCastException.
            XSLTListitemWebPartFeature webPart = (XSLTListitemWebPartFeature)WebPartToEdit;
            Table sectionTable;
            Control section = EditorPartHelper.createConfigureSectionControls(this, "Expand Category: Render Template", "Collapse Category: Render Template", "Render Template", "RenderTemplate", "", out sectionTable);
            Controls.Add(section);

            ddlRenderTemplate = new DropDownList();
            EditorPartHelper.addToolPaneControl(sectionTable, "Template Name", ddlRenderTemplate, false);

            ddlRenderTemplate.Items.Clear();
            // The first entry has an empty value, so choosing it stores an empty
            // RenderTemplateName.
            ddlRenderTemplate.Items.Add(new ListItem("(from list)", ""));
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver set, loading the stylesheet does not fetch external DTDs or
                // entities.
                doc.XmlResolver = null;
                // XSLTLink is read through the site collection's root web. Any failure (no link,
                // missing file, invalid XML) is swallowed by the outer catch, leaving "(from
                // list)" as the only entry.
                doc.LoadXml(Microsoft.SharePoint.SPContext.Current.Site.RootWeb.GetFileAsString(webPart.XSLTLink));

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);

                nsmgr.AddNamespace("xsl", "http://www.w3.org/1999/XSL/Transform");

                // Only xsl:template elements directly under an xsl:stylesheet root are listed.
                XmlNodeList templateNodes = doc.DocumentElement.SelectNodes("/xsl:stylesheet/xsl:template", nsmgr);
                foreach (XmlNode templateNode in templateNodes)
                {
                    try
                    {
                        // For a template without a name attribute, GetNamedItem returns null and
                        // the Value access throws; the inner catch skips just that template. A
                        // name that appears more than once is added only once.
                        string templateName = templateNode.Attributes.GetNamedItem("name").Value;
                        if (ddlRenderTemplate.Items.FindByValue(templateName) == null)
                        {
                            ddlRenderTemplate.Items.Add(new ListItem(templateName, templateName));
                        }
                    }
                    catch { }
                }
            }
            catch
            { }


            base.CreateChildControls();
        }

        /// <summary>
        /// Property grid controls are initialized.
        /// </summary>
        public override void SyncChanges()
        {
            EnsureChildControls();
            XSLTListitemWebPartFeature webPart = (XSLTListitemWebPartFeature)WebPartToEdit;

            // If the stored name matches no item, the current selection is left unchanged.
            ListItem listItemRenderTemplate = ddlRenderTemplate.Items.FindByValue(webPart.RenderTemplateName);
            if (listItemRenderTemplate != null)
            {
                int selectedIndex = ddlRenderTemplate.Items.IndexOf(listItemRenderTemplate);
                ddlRenderTemplate.SelectedIndex = selectedIndex;
            }

        }

        /// <summary>
        /// Apply the property grid property change to the webpart.
        /// </summary>
        public override bool ApplyChanges()
        {
            EnsureChildControls();
            XSLTListitemWebPartFeature webPart = (XSLTListitemWebPartFeature)WebPartToEdit;

            // Choosing "(from list)" stores an empty string.
            webPart.RenderTemplateName = ddlRenderTemplate.SelectedValue;

            return true;

        }
    }
}
