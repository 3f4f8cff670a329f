/*
 * Subclasses the publishing Content By Query web part so that an exception thrown while setting
 * any of its three XSL stylesheet links does not reach the caller. Each getter returns the base
 * value unchanged, and each setter forwards to the base class inside a catch-all block.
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
    [Guid("42b03691-de7c-42c8-9a1b-0eb647807887")]
    public class ContentByQueryWebPart : Microsoft.SharePoint.Publishing.WebControls.ContentByQueryWebPart
    {
        /// <summary>
        /// Shared scope stores one value for every user; WebBrowsable(false) keeps the property out
        /// of the browser property editor, and an empty string counts as the default value.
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
                // Any exception from the base setter is discarded, so the caller sees no error and
                // the getter returns whatever the base property then holds.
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
                // This follows the same pattern as the header and item links, so a rejected main
                // stylesheet link is dropped without an error.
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
