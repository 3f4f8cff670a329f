/*
 * Extends the Content Query web part so it can follow SharePoint publishing variations. When
 * VariationsEnabled is on and the current web has a variation label, the configured WebUrl is
 * rewritten to the matching site under that label. If a specific list is configured, the list is
 * also re-pointed to the same-named list in that site. GetVariationLabelWebUrl does the URL swap
 * and is also used by the editor part to preview URLs. Any exception sets an error flag and
 * replaces the output with the message, and later CreateChildControls and OnLoad calls then do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;

namespace VariationsEnabledContentByQueryWebPart.WebPartCode
{
    [Guid("daffbc68-6731-4007-a4c5-98fe67727e11")]
    public class VariationsEnabledContentByQueryWebPart : Microsoft.SharePoint.Publishing.WebControls.ContentByQueryWebPart
    {
        #region Members

        /// <summary>
        /// Once set by HandleException, this flag stays true for the life of this instance, so the
        /// rewrite logic is not attempted again.
        /// </summary>
        private bool _error = false;

        private bool variationsEnabled;
        /// <summary>
        /// Hidden from the standard property grid; it is edited through
        /// VariationsEnabledContentByQueryEditorPart instead. Shared scope stores one value for all
        /// users.
        /// </summary>
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared), System.ComponentModel.DefaultValue(false)]
        public bool VariationsEnabled
        {
            get { return variationsEnabled; }
            set { variationsEnabled = value; }
        }



        #endregion

        #region Methods

        public VariationsEnabledContentByQueryWebPart()
        {
            // Exporting all properties lets VariationsEnabled travel with an exported web part
            // definition.
            this.ExportMode = WebPartExportMode.All;
        }

      
        protected override void CreateChildControls()
        {
            if (!_error)
            {
                try
                {
                    base.CreateChildControls();
                    if (VariationsEnabled)
                    {
                        // Rewriting only applies when a source web is configured and the current
                        // web is a publishing web.
                        if (!string.IsNullOrEmpty(base.WebUrl) && PublishingWeb.IsPublishingWeb(SPContext.Current.Web))
                        {
                            PublishingWeb publishingWeb = PublishingWeb.GetPublishingWeb(SPContext.Current.Web);
                            if (publishingWeb != null && publishingWeb.Label != null)
                            {
                                // With no list configured, only the web changes, so there is
                                // nothing to verify.
                                if (string.IsNullOrEmpty(base.ListGuid) && string.IsNullOrEmpty(this.ListName))
                                {
                                    // we can just modify the WebUrl
                                    base.WebUrl = GetVariationLabelWebUrl(publishingWeb.Label);
                                }
                                else
                                {
                                    // we have to verify that the list exists at the new WebUrl
                                    string newWebUrl = GetVariationLabelWebUrl(publishingWeb.Label);
                                    // The new web must exist at newWebUrl; it is disposed below
                                    // after the list lookup.
                                    SPWeb newWeb = SPContext.Current.Site.OpenWeb(newWebUrl);
                                    SPList newList = null;
                                    // A lookup by GUID is tried first. An empty or malformed
                                    // ListGuid, or a list that is missing, throws and is
                                    // swallowed, leaving newList null.
                                    try { newList = newWeb.Lists[new Guid(base.ListGuid)]; }
                                    catch (Exception) { }
                                    if (newList == null)
                                    {
                                        // The fallback matches by list name, for lists whose GUID
                                        // differs between variation sites.
                                        try { newList = newWeb.Lists[this.ListName]; }
                                        catch (Exception) { }
                                    }
                                    // If neither lookup finds the list, WebUrl and ListGuid are
                                    // left untouched, so the part keeps querying the original
                                    // list.
                                    if (newList != null)
                                    {
                                        // if the list is present at the new url - change the list guid and web url
                                        base.ListGuid = newList.ID.ToString();
                                        base.WebUrl = newWebUrl;
                                    }
                                    newWeb.Dispose();
                                }
                            }
                            publishingWeb.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            if (!_error)
            {
                try
                {
                    base.OnLoad(e);
                    // Calling this after base.OnLoad makes the variation rewrite happen during
                    // load.
                    this.EnsureChildControls();
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }
        }

        public string GetVariationLabelWebUrl(VariationLabel label)
        {
            VariationLabel sourceLabel = null;
            // If more than one label is flagged as source, the last one in the loop wins.
            foreach (VariationLabel variationLabel in Variations.Current.UserAccessibleLabels)
            {
                if (variationLabel.IsSource)
                    sourceLabel = variationLabel;
            }

            if (sourceLabel != null)
            {
                string[] parts = base.WebUrl.Split('/');
                // The URL must be server-relative with the label as its first segment. For
                // example, "/en-us/news" splits into ["", "en-us", "news"]; if the source title is
                // "en-us" (compared without regard to case) and the label title is "fr-fr", the
                // result is "/fr-fr/news". "en-us/news" has parts[1] = "news", so it is returned
                // unchanged.
                if (parts.Length >= 2 && string.Compare(sourceLabel.Title, parts[1], true) == 0)
                {
                    parts[1] = label.Title;
                    return string.Join("/", parts);
                }
            }

            return base.WebUrl;
        }

        public override EditorPartCollection CreateEditorParts()
        {
            List<EditorPart> editorParts = new List<EditorPart>();
            VariationsEnabledContentByQueryEditorPart editorPart = new VariationsEnabledContentByQueryEditorPart();
            editorPart.ID = "becbqep";
            editorParts.Add(editorPart);
            // The custom editor part is added after the base editor parts.
            return new EditorPartCollection(base.CreateEditorParts(), editorParts);
        }

        private void HandleException(Exception ex)
        {
            _error = true;
            // Clearing the controls removes any partially built output, so only the exception
            // message is rendered.
            this.Controls.Clear();
            this.Controls.Add(new LiteralControl(ex.Message));
        }
      
        #endregion
    }
}
