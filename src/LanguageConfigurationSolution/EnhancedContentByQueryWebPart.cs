using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Publishing.WebControls;
using Microsoft.SharePoint.Publishing;

namespace LanguageConfigurationSolution
{
    /// <summary>
    /// Make all properties from the WebParts visiable in the property dialog 
    /// for the SL custom drop down stuff.
    /// </summary>
    public class EnhancedContentByQueryWebPart : ContentByQueryWebPart
    {
        /// <summary>
        /// Description: 
        /// A ';' separated list of fields that should be returned from the database
        /// RegEx to modify:
        /// set\(\{\s*\S*CommonViewFields\s*\}\)
        /// </summary>
        // Its important to mark this as public, else the method will be marked as NotVisable for AllUsers And Authenticated Users
        [Category("CategoryConfigureQuery")]
        [System.Web.UI.WebControls.WebParts.Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared)]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [DefaultValue("")]
        public new string CommonViewFields
        {
            // Hides the base property only to attach WebBrowsable and shared Personalizable so it
            // appears in the tool pane. The value is still stored by the base class, so reads
            // through either type see the same string.
            get
            {
                return base.CommonViewFields;
            }
            set
            {
                base.CommonViewFields = value;
            }
        }
        
        /// <summary>
        /// Description: 
        ///     An XML-format string that overrides the results of the query portion of the Content Query  Web  Part.
        /// RegEx to modify:
        ///     set\(\{\s*\S*QueryOverride\s*\}\)
        /// </summary>
        [DefaultValue("")]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [Category("CbqSpdCategoryOverride")]
        [System.Web.UI.WebControls.WebParts.Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared)]
        public new string QueryOverride
        {
            // Same pattern as CommonViewFields: storage stays in the base class, and this
            // declaration only adds the tool pane attributes.
            get
            {
                return base.QueryOverride;
            }
            set
            {
                base.QueryOverride = value;
            }
        }



        /// <summary>
        /// Description: 
        ///     The full path and file name for the overridden XSLT that specifies the Content Query  Web  Part header style. 
        ///     This is a virtual path based on the SharePoint_root/Style_Library folder.
        /// RegEx to modify:
        ///     set\(\{\s*\S*HeaderXslLink\s*\}\)
        /// </summary>

        //MappedLink added for XslLink
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [Microsoft.SharePoint.WebPartPages.ManagedLinkAttribute(Fixup = true)]
        [Category("PublishingXslStyleSheets")]
        [System.Web.UI.WebControls.WebParts.Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared)]
        [DefaultValue("")]
        public new string HeaderXslLink
        {
            // ManagedLinkAttribute with Fixup lets SharePoint rewrite this stored link like other
            // managed links. The getter and setter pass straight through to the base.
            get
            {
                return base.HeaderXslLink;
            }
            set
            {
                base.HeaderXslLink = value;
            }
        }

        /// <summary>
        /// Description: 
        ///     The full path and file name for the overridden XSLT that specifies the Content Query  Web  Part item style. 
        ///     This is a virtual path based on the SharePoint_root/Style_Library folder.
        /// RegEx to modify:
        ///     set\(\{\s*\S*ItemXslLink\s*\}\)
        /// </summary>

        //MappedLink added for XslLink
        [System.Web.UI.WebControls.WebParts.Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared)]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [DefaultValue("")]
        [Category("PublishingXslStyleSheets")]
        [Microsoft.SharePoint.WebPartPages.ManagedLinkAttribute(Fixup = true)]
        public new string ItemXslLink
        {
            // Same pass-through as HeaderXslLink, exposing the item style sheet link.
            get
            {
                return base.ItemXslLink;
            }
            set
            {
                base.ItemXslLink = value;
            }
        }

        /// <summary>
        /// Description: 
        ///     The full path and file name for the overridden XSLT that specifies the Content Query  Web  Part listing style. 
        ///     This is a virtual path based on the SharePoint_root/Style_Library folder.
        /// RegEx to modify:
        ///     set\(\{\s*\S*MainXslLink\s*\}\)
        /// </summary>

        //MappedLink added for XslLink
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [Category("PublishingXslStyleSheets")]
        [System.Web.UI.WebControls.WebParts.Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared)]
        [DefaultValue("")]
        [Microsoft.SharePoint.WebPartPages.ManagedLinkAttribute(Fixup = true)]
        public new string MainXslLink
        {
            // Same pass-through as HeaderXslLink, exposing the main listing style sheet link.
            get
            {
                return base.MainXslLink;
            }
            set
            {
                base.MainXslLink = value;
            }
        }
    }

}
