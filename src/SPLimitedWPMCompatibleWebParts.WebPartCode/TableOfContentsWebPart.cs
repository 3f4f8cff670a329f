/*
 * Subclasses the publishing Table of Contents web part and overrides the header, item and main XSL
 * stylesheet links. Reads pass straight to the base class, while writes forward to it inside a
 * catch-all block so a failing assignment raises no error.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.ComponentModel;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Publishing.WebControls;
using System.Runtime.InteropServices;

namespace SPLimitedWPMCompatibleWebParts.WebPartCode
{
    [Guid("CF45ADFA-3213-4720-A4B7-720C740B249C")]
    public class TableOfContentsWebPart : Microsoft.SharePoint.Publishing.WebControls.TableOfContentsWebPart
    {
        /// <summary>
        /// The attributes store the link in shared personalization, hide it from the browser
        /// property editor, and mark it for managed link fixup with an empty default.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [Category("PublishingXslStyleSheets")]
        [DefaultValue("")]
        [ManagedLink(Fixup = true)]
        [WebBrowsable(false)]
        public override string HeaderXslLink
        {
            get
            {
                return base.HeaderXslLink;
            }
            set
            {
                // A failed base assignment is swallowed here, leaving the property at whatever
                // value the base class keeps.
                try
                {
                    base.HeaderXslLink = value;
                }
                catch (Exception)
                {
                }
            }
        }

        [Personalizable(PersonalizationScope.Shared)]
        [Category("PublishingXslStyleSheets")]
        [DefaultValue("")]
        [ManagedLink(Fixup = true)]
        [WebBrowsable(false)]
        public override string ItemXslLink
        {
            get
            {
                return base.ItemXslLink;
            }
            set
            {
                try
                {
                    base.ItemXslLink = value;
                }
                catch (Exception)
                {
                }
            }
        }

        [Personalizable(PersonalizationScope.Shared)]
        [Category("PublishingXslStyleSheets")]
        [DefaultValue("")]
        [ManagedLink(Fixup = true)]
        [WebBrowsable(false)]
        public override string MainXslLink
        {
            get
            {
                return base.MainXslLink;
            }
            set
            {
                // This matches the other two setters, so every exception from setting the main
                // stylesheet link stops here.
                try
                {
                    base.MainXslLink = value;
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
