/*
 * Builds the collapsible sections that editor parts show in the tool pane.
 * CreateToolPartToggleSwitch adds a header table with a clickable image and title to the given
 * control. It also registers a client script, one per section id, that toggles a hidden content
 * div, and it returns that div. createConfigureSectionControls puts a full-width table into the
 * div and hands the table back through its out parameter. Each addToolPaneControl call then adds
 * one labelled row to that table, so callers create the section first and add their controls
 * afterwards.
 */
using System;
using System.Text;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI;
using System.Globalization;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace XSLTListitemWebPart
{
    public abstract class EditorPartHelper
    {
        /// <summary>
        /// The id becomes part of a client-side function name (mso_onclick + id) and of the child
        /// control IDs. An id containing a space is therefore rejected before anything is added to
        /// toolPart; no other characters are checked.
        /// </summary>
        public static HtmlGenericControl CreateToolPartToggleSwitch(Control toolPart, string expandToolTip, string collapseToolTip, string displayText, string id, string helpTopic)
        {
            //validate toolpart ID
            if (id.Contains(" "))
                throw new Exception("ID may not contain spaced");

            // The header table is added to toolPart before the content div, so the header renders
            // above the section it toggles.
            Table headerTable = new Table();
            headerTable.CellSpacing = 0;
            headerTable.CellPadding = 0;
            headerTable.Style.Add(HtmlTextWriterStyle.Width, "100%");
            toolPart.Controls.Add(headerTable);

            TableRow headerRow = new TableRow();
            headerTable.Controls.Add(headerRow);

            TableCell headerCell = new TableCell();
            headerRow.Controls.Add(headerCell);

            // Holds the sub-child controls
            HtmlGenericControl defaultContentContainer = new HtmlGenericControl("div");
            // This div is the method's return value, and its ClientID is handed to the toggle
            // script, so the section's content must be placed inside it.
            defaultContentContainer.ID = id;
            toolPart.Controls.Add(defaultContentContainer);

            HyperLink imageAnchor = new HyperLink();
            imageAnchor.ID = id + "_IMAGEANCHOR";
            // The image anchor is the focusable element (TabIndex 0), and it forwards key presses
            // through MSOMenu_KeyboardClick so the section can be toggled from the keyboard.
            imageAnchor.Attributes.Add("onkeydown", "javascript:MSOMenu_KeyboardClick(this, 13, 32);");
            imageAnchor.Attributes.Add("TabIndex", "0");
            imageAnchor.Style.Add(HtmlTextWriterStyle.Cursor, "hand");

            //create image for expanded or collapsed state
            Image image = new Image();
            image.ID = id + "_IMAGE";

            HyperLink anchor = new HyperLink();
            anchor.Attributes.Add("onkeydown", "MSOMenu_KeyboardClick(this, 13, 32);");
            anchor.Attributes.Add("TabIndex", "-1"); // bug in IE; we set the tabindex on the image so that the tooltip will be inherited.
            anchor.ID = id + "_ANCHOR";

            anchor.Style.Add(HtmlTextWriterStyle.Cursor, "hand");
            // HyperLink.Text is written out without encoding, so the display text is HTML-encoded
            // here; the leading space and &nbsp; separate it from the image.
            anchor.Text = " &nbsp;" + SPHttpUtility.HtmlEncode(displayText);

            Table table = new Table();
            TableRow row = new TableRow();
            TableCell leftCell = new TableCell();
            TableCell rightCell = new TableCell();
            table.Width = Unit.Percentage(100);
            table.CellSpacing = 0;
            table.CellPadding = 0;

            headerCell.Controls.Add(table);
            table.Controls.Add(row);
            row.Controls.Add(leftCell);
            row.Controls.Add(rightCell);

            HtmlGenericControl leftDiv = new HtmlGenericControl("div");
            leftDiv.Attributes.Add("class", "UserSectionTitle");
            leftCell.Controls.Add(leftDiv);
            leftDiv.Controls.Add(imageAnchor);
            imageAnchor.Controls.Add(new LiteralControl("&nbsp;"));
            imageAnchor.Controls.Add(image);
            imageAnchor.Controls.Add(new LiteralControl("&nbsp;"));
            leftDiv.Controls.Add(anchor);

            if (!string.IsNullOrEmpty(helpTopic))
            {
                HtmlGenericControl rightDiv = new HtmlGenericControl("div");
                rightDiv.Attributes.Add("class", "UserSectionTitle");
                rightCell.Controls.Add(rightDiv);

                // The help cell's alignment follows the SharePoint resource string AlignRight. The
                // cell is right-aligned only when that string equals "Right", ignoring case;
                // otherwise it is left-aligned.
                if (String.Compare(SPResource.GetString("AlignRight"), "Right", StringComparison.OrdinalIgnoreCase) != 0)
                {
                    rightCell.HorizontalAlign = HorizontalAlign.Left;
                }
                else
                {
                    rightCell.HorizontalAlign = HorizontalAlign.Right;
                }
                HyperLink rightHyperLink = new HyperLink();
                // The help link exists only when helpTopic is non-empty, and clicking it calls the
                // client function HelpWindowKey with the topic.
                rightHyperLink.NavigateUrl = "javascript:HelpWindowKey('" + helpTopic + "');";
                rightHyperLink.Text = SPHttpUtility.NoEncode(SPResource.GetString("MultiPagesHelpLinkText"));

                rightDiv.Controls.Add(rightHyperLink);
            }

            // this must match the id on the HtmlTable
            imageAnchor.Attributes.Add("name", imageAnchor.ClientID);
            // ClientID is read only after every control has been placed in toolPart's tree, so the
            // values include the naming-container prefixes that the generated script also
            // receives.
            image.Attributes.Add("name", image.ClientID);
            // this function is added to the page associated with the tool part and handls the expanding / collapsing
            string mso_onclickMethod = String.Format(CultureInfo.InvariantCulture,
                @"function mso_onclick{0}() {{ MSOTlPn_ToggleDisplay('{1}', '{2}', '{3}', '{4}', '{5}', '{6}'); }}",
                id,
                SPHttpUtility.EcmaScriptStringLiteralEncode(defaultContentContainer.ClientID),
                SPHttpUtility.EcmaScriptStringLiteralEncode(image.ClientID),
                SPHttpUtility.EcmaScriptStringLiteralEncode(anchor.ClientID),
                SPHttpUtility.EcmaScriptStringLiteralEncode(expandToolTip),
                SPHttpUtility.EcmaScriptStringLiteralEncode(collapseToolTip),
                SPHttpUtility.EcmaScriptStringLiteralEncode(imageAnchor.ClientID));
            // The script block is keyed by this type and "mso_onclick" + id, so when two sections
            // on one page share an id, only the first function is registered.
            toolPart.Page.ClientScript.RegisterClientScriptBlock(typeof(EditorPartHelper), "mso_onclick" + id, mso_onclickMethod, true);

            // The image anchor and the title anchor call the same generated function, so clicking
            // either one toggles the section.
            imageAnchor.Attributes.Add("onclick", "javascript:mso_onclick" + id + "();");
            anchor.Attributes.Add("onclick", "javascript:mso_onclick" + id + "();");
            anchor.Attributes.Add("title", expandToolTip);

            image.Attributes.Add("alt", expandToolTip);
            image.ImageUrl = "/_layouts/images/TPMax2.gif";

            // The section starts collapsed: the content div is hidden, and both the title's title
            // attribute and the image's alt text carry the expand tooltip.
            defaultContentContainer.Style.Add(HtmlTextWriterStyle.Display, "none");
            return defaultContentContainer;
        }

        public static HtmlGenericControl createConfigureSectionControls(EditorPart toolPart, string expandToolTip, string collapseToolTip, string displayText, string id, string helpTopic, out Table sectionTable)
        {
            // The section table is created only after the toggle switch, because it goes inside
            // the hidden div that the switch returns.
            HtmlGenericControl defaultContentControl = CreateToolPartToggleSwitch(toolPart, expandToolTip, collapseToolTip, displayText, id, helpTopic);
            sectionTable = new Table();
            sectionTable.CellPadding = 0;
            sectionTable.CellSpacing = 0;
            // The table spans the full width of the div and has no cell padding, cell spacing or
            // separated borders.
            sectionTable.Style["border-collapse"] = "collapse";
            sectionTable.Attributes.Add("width", "100%");
            defaultContentControl.Controls.Add(sectionTable);

            return defaultContentControl;
        }

        /// <summary>
        /// Each call adds exactly one row with a single cell. The cell holds a heading div with the
        /// label and a colon (optionally wrapped in &lt;b&gt;), a body div with newControl inside
        /// &lt;nobr&gt; so it does not wrap, and a dotted separator div. For example, label
        /// "Template Name" with bold false renders "Template Name:" above the control.
        /// </summary>
        public static void addToolPaneControl(Table sectionTable, string label, Control newControl, bool bold)
        {
            TableRow row = new TableRow();
            TableCell cell = new TableCell();
            cell.Controls.Add(new LiteralControl("<div class=\"UserSectionHead\">"));

            Label ctlLabel = new Label();
            // A Label renders its Text without encoding, so the label is HTML-encoded once here.
            ctlLabel.Text = SPHttpUtility.HtmlEncode(label);
            if (bold)
                cell.Controls.Add(new LiteralControl("<b>"));
            cell.Controls.Add(ctlLabel);
            cell.Controls.Add(new LiteralControl(":"));
            if (bold)
                cell.Controls.Add(new LiteralControl("</b>"));
            cell.Controls.Add(new LiteralControl("</div>"));
            cell.Controls.Add(new LiteralControl("<div class=\"UserSectionBody\"><div class=\"UserControlGroup\"><nobr>"));
            cell.Controls.Add(newControl);
            cell.Controls.Add(new LiteralControl("</nobr></div></div>"));
            cell.Controls.Add(new LiteralControl("<div style='width:100%' class='UserDottedLine'></div>"));

            row.Cells.Add(cell);
            sectionTable.Rows.Add(row);
        }
    }
}
