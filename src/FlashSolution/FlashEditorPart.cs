/*
 * Builds the SharePoint editor form for FlashWebPart and moves values between that form and the
 * part. CreateChildControls lays out two collapsible groups of rows: movie URL, minimal player
 * version and flash variables, then alternative HTML and express install URL. SyncChanges copies
 * the part's current values into those controls, and ApplyChanges reads them back onto the part.
 * Both methods call EnsureChildControls first, so the section fields exist before they are read.
 * Flash variables are shown as one "name=value" per line and parsed back into a dictionary by
 * GetTextboxText.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.WebControls;
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace FlashSolution
{
    public class FlashEditorPart : EditorPart
    {
        /// <summary>
        /// Each field stays null until CreateChildControls runs; ApplyChanges and SyncChanges skip
        /// any section that is still null.
        /// </summary>
        EditorPartTextboxSection section_flashvars = null;
        EditorPartAssetUrlSelectorSection section_expressinstall = null;
        EditorPartAssetUrlSelectorSection section_movie = null;
        EditorPartTextboxWithBuilderSection section_althtml = null;
        EditorPartTextboxWithBuilderSection section_minimalversion = null;

        public FlashEditorPart()
            : base()
        {
            this.ID = "FlashEditorPart";
        }
        
        protected override void CreateChildControls()
        {
            this.Title = "Flash Web Part Settings";
            this.Description = "This Web Part allows for displaying a Flash movie (.swf)";
            // The constructor adds both the header table and its hidden content div to this editor
            // part's Controls, so the rows only need to go into tableMovieSection.control.
            EditorPartCollapsableTable tableMovieSection = new EditorPartCollapsableTable(this, "Expand: Flash Movie Settings", "Collapse: Flash Movie Settings", "Flash Movie Settings", "moviesectiontable", "/_layouts/Contoso.Moss2007.FlashSolution/FlashMovieSettings.htm");
            EditorPartTable tableMovie = new EditorPartTable();
            tableMovieSection.control.Controls.Add(tableMovie);
            section_movie = new EditorPartAssetUrlSelectorSection("Movie", "Flash Movie Url", "Flash Movie Url");
            // With the image-specific picker off, the "..." button can browse for the .swf file.
            section_movie.selector.UseImageAssetPicker = false;
            section_movie.selector.AssetPickerButtonVisible = true;
            section_movie.selector.PickerButtonText = "...";
            tableMovie.Rows.Add(section_movie);
            section_minimalversion = new EditorPartTextboxWithBuilderSection("MinimalVersion", "Minimal FlashPlayer version requirement", "Minimal FlashPlayer version requirement");
            tableMovie.Rows.Add(section_minimalversion);
            // Each line of this box becomes one flash variable when GetTextboxText parses it in
            // ApplyChanges.
            section_flashvars = new EditorPartTextboxSection("FlashVariables", "Flash Variables", "Enter the Flash Variables. Format: \"name=value\"<newline>");
            section_flashvars.textbox.TextMode = TextBoxMode.MultiLine;
            section_flashvars.textbox.Rows = 6;
            tableMovie.Rows.Add(section_flashvars);

            EditorPartCollapsableTable tableFallbackSection = new EditorPartCollapsableTable(this, "Expand: Flash Fallback Settings", "Collapse: Flash Fallback Settings", "Flash Fallback Settings", "flashfallbacksectiontable", "/_layouts/Contoso.Moss2007.FlashSolution/FlashFallbackSettings.htm");
            EditorPartTable tableFallback = new EditorPartTable();
            tableFallbackSection.control.Controls.Add(tableFallback);
            section_althtml = new EditorPartTextboxWithBuilderSection("althtml", "Alternative Html", "Alternative Html");
            section_althtml.textbox.TextMode = TextBoxMode.MultiLine;
            section_althtml.textbox.Rows = 6;
            tableFallback.Rows.Add(section_althtml);
            section_expressinstall = new EditorPartAssetUrlSelectorSection("ExpressInstall", "Express Install Url", "Express Install Url");
            section_expressinstall.selector.UseImageAssetPicker = false;
            section_expressinstall.selector.AssetPickerButtonVisible = true;
            section_expressinstall.selector.PickerButtonText = "..";
            tableFallback.Rows.Add(section_expressinstall);
        }

        /// <summary>
        /// Parses each line at its first '='. Key and value are trimmed, lines without '=' are
        /// dropped, and a repeated key keeps the last value. For example, "a = 1", "b=x=y" and "c"
        /// on three lines give {a:"1", b:"x=y"}, while "=v" gives the empty key. Empty text gives
        /// an empty dictionary.
        /// </summary>
        Dictionary<string, string> GetTextboxText(string text) { 
            Dictionary<string, string> dict = new Dictionary<string, string>();
            StringReader sr = new StringReader(text) ;
            for (String line = sr.ReadLine(); line != null; line = sr.ReadLine()) {
                string[] keyvalue = line.Split(new char[]{'='}, 2);
                if (keyvalue.Length == 2) { 
                    string key = keyvalue[0].Trim();
                    string value = keyvalue[1].Trim();
                    dict[key] = value;
                }
            }
            return dict;
        }

        public override bool ApplyChanges()
        {
            // Builds the sections if needed, so the null checks below only fail when the form
            // could not be built.
            this.EnsureChildControls();
            // If the edited part is not a FlashWebPart, part is null, nothing is written, and the
            // method still returns true.
            FlashWebPart part = this.WebPartToEdit as FlashWebPart;

            if (part != null && section_flashvars != null)
            {
                // Replaces the whole flashvars dictionary, so a line removed from the box removes
                // that variable.
                part.FlashAttributes.flashvars = GetTextboxText(section_flashvars.textbox.Text);
            }

            if (part != null && section_expressinstall != null)
            {
                // Reads the textbox rather than the selector, because the asset picker writes its
                // chosen URL into that textbox.
                part.XIMovieUrl = section_expressinstall.textbox.Text;
            }

            if (part != null && section_movie != null)
            {
                part.MovieUrl = section_movie.textbox.Text;
            }

            if (part != null && section_althtml != null)
            {
                part.AltHtml = section_althtml.textbox.Text;
            }
            if (part != null && section_minimalversion != null)
            {
                part.Version = section_minimalversion.textbox.Text;
            }

            return true;
        }

        /// <summary>
        /// Works in the reverse direction to ApplyChanges, filling the controls from the part's
        /// current values.
        /// </summary>
        public override void SyncChanges()
        {
            this.EnsureChildControls();
            FlashWebPart part = this.WebPartToEdit as FlashWebPart;

            if (part != null && section_flashvars != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in part.FlashAttributes.flashvars)
                {
                    // AppendLine writes one "key=value" pair per line, the format GetTextboxText
                    // splits again. A value containing '=' survives the round trip because only
                    // the first '=' splits it.
                    sb.AppendLine(kv.Key + "=" + kv.Value);
                }
                section_flashvars.textbox.Text = sb.ToString();
            }

            if (part != null && section_expressinstall != null)
            {
                // Sets both the selector and the visible textbox, so the picker and the field
                // agree on the current URL.
                section_expressinstall.selector.AssetUrl = part.XIMovieUrl;
                section_expressinstall.textbox.Text = part.XIMovieUrl;

            }

            if (part != null && section_movie != null)
            {
                section_movie.selector.AssetUrl = part.MovieUrl;
                section_movie.textbox.Text = part.MovieUrl;

            }

            if (part != null && section_althtml != null)
            {
                section_althtml.textbox.Text = part.AltHtml;
            }
            if (part != null && section_minimalversion != null)
            {
                section_minimalversion.textbox.Text = part.Version;
            }
        }
    }
}
