/*
 * Shows a toolbar menu button listing the content deployment paths whose source site collection is
 * the current site, and lets the user pick one, which posts back that path's id. The chosen path
 * is kept in view state under "CDPath" and shown as the checked menu item, with Guid.Empty meaning
 * none. Picking the checked path again clears the choice.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Publishing.Administration;

namespace Weltevik.Moss2007.ContentChangesOverviewSolution
{
    public class CDPathMenuButton : ToolBarMenuButton, IPostBackEventHandler
    {
        public CDPathMenuButton()
        {
            ID = "CDPathMenuButton";
        }

        private List<MenuItemTemplate> CDPathsMI = new List<MenuItemTemplate>();

        protected override void AddMenuItems()
        {
            try
            {
                ContentDeploymentPathCollection cdpaths = ContentDeploymentPath.GetAllPaths();
                foreach (ContentDeploymentPath p in cdpaths)
                {
                    try
                    {
                        // Any path whose source site cannot be opened is skipped by the empty
                        // catch; if GetAllPaths itself fails, no path items are added.
                        Uri path = new Uri(p.SourceServerUri, p.SourceSiteCollection);
                        using (SPSite site = new SPSite(path.ToString()))
                            if (site.ID.Equals(Microsoft.SharePoint.SPContext.Current.Site.ID))
                            {
                                // The id format ("Path_" plus the Guid as 32 hex digits without
                                // hyphens) must match what the CDPath setter writes to
                                // CheckedMenuItemIds.
                                string itemId = "Path_" + p.Id.ToString("N");
                                AddMenuItem(itemId,
                                        p.Name,
                                        "/_layouts/images/EMPTY.GIF",
                                        string.Format("Select the Path \"{0}\" to display changes since last successful Content Deployment via this Path", p.Name),
                                        null,
                                        "__doPostBack('" + this.UniqueID + "','" + p.Id.ToString("N") + "')");
                            }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            base.AddMenuItems();
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            base.MenuControl.MenuFormat = MenuFormat.IconWithArrow;
            // The first request stores Guid.Empty, so the getter's unboxing cast always has a
            // value. On postback, reassigning the stored value reapplies the checked item to the
            // newly created menu.
            if (!Page.IsPostBack)
            {
                CDPath = Guid.Empty;
            }
            else 
            {
                CDPath = CDPath; //Update Control State here!
            }
        }

        public Guid CDPath 
        {            
            get 
            {
                // Ensures MenuControl exists and the initial value has been stored before reading.
                this.EnsureChildControls();
                return (Guid)this.ViewState["CDPath"];
            }
            set 
            {
                this.ViewState["CDPath"] = value;
                if (!value.Equals(Guid.Empty))
                {
                    base.MenuControl.CheckedMenuItemIds = "Path_" + value.ToString("N");
                }
                else
                {
                    try
                    {
                        base.MenuControl.CheckedMenuItemIds = null;
                    }
                    catch
                    {
                    }
                }
            }
        }

        #region IPostBackEventHandler Members

        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            // Throws if the posted argument is not a Guid. Choosing the already selected path
            // toggles it off.
            Guid newCDPath = new Guid(eventArgument);
            if (CDPath.Equals(newCDPath))
            {
                CDPath = Guid.Empty;
            }
            else
            {
                CDPath = newCDPath;
            }
        }

        #endregion
    }
}
