/*
 * Builds the collapsible section markup used in the editor pane: a header table with a clickable
 * image and text toggle, an optional help link, and a hidden div whose display a registered client
 * script switches. CreateToolPartToggleSwitch adds the header and the hidden div to the given
 * control and returns the div. createConfigureSectionControls wraps it and places a full-width
 * table inside that div, and addToolPaneControl appends one labelled row per input to that table.
 * The calls have to go in that order, because rows are added to the table that the second method
 * hands back through its out parameter.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls; 
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.Utilities;

namespace UserControlHostingWebPartSolution
{
    public abstract class EditorPartHelper
    {
        public static HtmlGenericControl CreateToolPartToggleSwitch(Control toolPart, string expandToolTip, string collapseToolTip, string displayText, string id, string helpTopic)
        {
            // The id becomes part of the JavaScript function name mso_onclick{id} and of the child
            // control IDs, so a space would break the generated script. Only spaces are checked,
            // and a null id throws a NullReferenceException right here.
            if (id.Contains(" "))
            {
                throw new Exception("ID may not contain spaced");
            }

            // The outer full-width table holds the header row. It is added to toolPart before
            // superDiv, so the header renders above the collapsible content.
            Table tb1 = new Table();
            tb1.CellSpacing = 0;
            tb1.CellPadding = 0;
            tb1.Style.Add(HtmlTextWriterStyle.Width, "100%");
            toolPart.Controls.Add(tb1);

            TableRow tb1_row1 = new TableRow();
            tb1.Controls.Add(tb1_row1);

            TableCell tb1_row1_cell1 = new TableCell();
            tb1_row1.Controls.Add(tb1_row1_cell1);

            // This is the container the caller fills. Its ClientID is passed to the toggle script,
            // and it starts hidden because display:none is set at the end.
            HtmlGenericControl superDiv = new HtmlGenericControl("div");
            superDiv.ID = id;
            toolPart.Controls.Add(superDiv);

            // The image anchor is in the tab order (TabIndex 0) and the text anchor below is not
            // (-1), so keyboard focus stops once per section. Both anchors get the same onclick
            // handler later.
            HyperLink imageAnchor = new HyperLink();
            imageAnchor.ID = id + "_IMAGEANCHOR";
            imageAnchor.Attributes.Add("onkeydown", "javascript:MSOMenu_KeyboardClick(this, 13, 32);");
            imageAnchor.Attributes.Add("TabIndex", "0");
            imageAnchor.Style.Add(HtmlTextWriterStyle.Cursor, "hand");

            Image img1 = new Image();
            img1.ID = id + "_IMAGE";

            HyperLink anchor = new HyperLink();
            anchor.Attributes.Add("onkeydown", "MSOMenu_KeyboardClick(this, 13, 32);");
            anchor.Attributes.Add("TabIndex", "-1");
            anchor.ID = id + "_ANCHOR";
            anchor.Style.Add(HtmlTextWriterStyle.Cursor, "hand");
            // The display text is HTML-encoded because it goes into Text, and the leading
            // nonbreaking space separates it from the image.
            anchor.Text = " &nbsp;" + SPHttpUtility.HtmlEncode(displayText);

            Table tb2 = new Table();
            TableRow tb2_row1 = new TableRow();
            TableCell tb2_row1_cell1 = new TableCell();
            TableCell tb2_row1_cell2 = new TableCell();

            tb2.Width = Unit.Percentage(100);
            tb2.CellSpacing = 0;
            tb2.CellPadding = 0;

            tb1_row1_cell1.Controls.Add(tb2);
            tb2.Controls.Add(tb2_row1);
            tb2_row1.Controls.Add(tb2_row1_cell1);
            tb2_row1.Controls.Add(tb2_row1_cell2);

            HtmlGenericControl anchDiv = new HtmlGenericControl("div");
            anchDiv.Attributes.Add("class", "UserSectionTitle");
            tb2_row1_cell1.Controls.Add(anchDiv);

            anchDiv.Controls.Add(imageAnchor);
            imageAnchor.Controls.Add(new LiteralControl("&nbsp;"));
            imageAnchor.Controls.Add(img1);
            imageAnchor.Controls.Add(new LiteralControl("&nbsp;"));
            anchDiv.Controls.Add(anchor);

            // The help column is filled only when a help topic is given; otherwise the second cell
            // stays empty.
            if (!String.IsNullOrEmpty(helpTopic))
            {
                HtmlGenericControl helpDiv = new HtmlGenericControl("div");
                helpDiv.Attributes.Add("class", "UserSectionTitle");
                tb2_row1_cell2.Controls.Add(helpDiv);

                // The cell is right-aligned only when the SharePoint resource "AlignRight" equals
                // "Right" ignoring case; any other value gives left alignment.
                if (String.Compare(SPResource.GetString("AlignRight"), "Right", StringComparison.OrdinalIgnoreCase) != 0)
                {
                    tb2_row1_cell2.HorizontalAlign = HorizontalAlign.Left;
                }
                else
                {
                    tb2_row1_cell2.HorizontalAlign = HorizontalAlign.Right;
                }

                HyperLink helpLink = new HyperLink();
                helpLink.NavigateUrl = "javascript:HelpWindowKey('" + helpTopic + "');";
                helpLink.Text = SPHttpUtility.NoEncode(SPResource.GetString("MultiPagesHelpLinkText"));

                helpDiv.Controls.Add(helpLink);
            }

            // These run after every control has been placed under toolPart, so ClientID already
            // carries the naming-container prefixes that the script also uses.
            imageAnchor.Attributes.Add("name", imageAnchor.ClientID);
            img1.Attributes.Add("name", img1.ClientID);

            // One function is defined per id. For example, id "Foo" yields mso_onclickFoo(), which
            // passes to MSOTlPn_ToggleDisplay the div, image and text anchor client IDs, both
            // tooltips and the image anchor ID. Every argument is escaped as a JavaScript string
            // literal, but id itself goes unescaped into the function name.
            string onclickScript = string.Format(
                System.Globalization.CultureInfo.InvariantCulture, 
                "function mso_onclick{0}() {{ MSOTlPn_ToggleDisplay('{1}', '{2}', '{3}', '{4}', '{5}', '{6}'); }}",
                id,
                SPHttpUtility.EcmaScriptStringLiteralEncode(superDiv.ClientID), 
                SPHttpUtility.EcmaScriptStringLiteralEncode(img1.ClientID), 
                SPHttpUtility.EcmaScriptStringLiteralEncode(anchor.ClientID),
                SPHttpUtility.EcmaScriptStringLiteralEncode(expandToolTip), 
                SPHttpUtility.EcmaScriptStringLiteralEncode(collapseToolTip), 
                SPHttpUtility.EcmaScriptStringLiteralEncode(imageAnchor.ClientID));
            // The registration key is "mso_onclick"+id under this type, so a second call with the
            // same id on one page does not register the script again. Keep ids unique per page.
            toolPart.Page.ClientScript.RegisterClientScriptBlock(
                typeof(EditorPartHelper),
                "mso_onclick" + id,
                onclickScript,
                true);

            imageAnchor.Attributes.Add("onclick", "javascript:mso_onclick" + id + "();");
            anchor.Attributes.Add("onclick", "javascript:mso_onclick" + id + "();");
            anchor.Attributes.Add("title", expandToolTip);
            img1.Attributes.Add("alt", expandToolTip);

            // The section starts collapsed: the expand tooltip is on both anchor and image, this
            // image is set, and the div is hidden.
            img1.ImageUrl = "/_layouts/images/TPMax2.gif";

            superDiv.Style.Add(HtmlTextWriterStyle.Display, "none");

            return superDiv;
        }

        public static HtmlGenericControl createConfigureSectionControls(EditorPart toolPart, string expandToolTip, string collapseToolTip, string displayText, string id, string helpTopic, out Table sectionTable)
        {
            HtmlGenericControl superdiv = CreateToolPartToggleSwitch(toolPart, expandToolTip, collapseToolTip, displayText, id, helpTopic);

            // Create a new Table inside the superdiv.
            // Table to hold the section controls.
            sectionTable = new Table();
            sectionTable.CellPadding = 0;
            sectionTable.CellSpacing = 0;
            // border-collapse is set through Style while width goes in as a raw attribute;
            // together they make the rows span the section without cell gaps.
            sectionTable.Style["border-collapse"] = "collapse";
            sectionTable.Attributes.Add("width", "100%");

            superdiv.Controls.Add(sectionTable);

            return superdiv;
        }

        /// <summary>
        /// Each call appends one row. It holds the label with a colon in a UserSectionHead div,
        /// bold when requested, then newControl inside UserSectionBody and UserControlGroup divs
        /// with nobr so it does not wrap, then a dotted separator. The label text is HTML-encoded,
        /// and newControl is added as it is.
        /// </summary>
        public static void addToolPaneControl(Table sectionTable, string label, Control newControl, bool bold)
        {
            TableRow row = new TableRow();
            TableCell cell = new TableCell();

            // The markup opens and closes across separate LiteralControls, so each opening
            // literal, including the optional <b>, must keep its matching closing literal.
            cell.Controls.Add(new LiteralControl("<div class=\"UserSectionHead\">"));
            Label lbl = new Label();
            lbl.Text = SPHttpUtility.HtmlEncode(label);
            if (bold)
                cell.Controls.Add(new LiteralControl("<b>"));
            cell.Controls.Add(lbl);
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
