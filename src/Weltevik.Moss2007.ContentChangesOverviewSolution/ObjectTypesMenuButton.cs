/*
 * Shows a text menu of object types whose entries each switch one flag of a set held in view
 * state, with None and All entries to clear or fill the set. Clicks post back here;
 * RaisePostBackEvent computes the new flags and the CheckedMenuItemIds setter saves them and turns
 * them into the menu's comma-separated checked ids. On the first request every type starts
 * checked, and each postback copies the saved flags onto the rebuilt menu.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Weltevik.Moss2007.ContentChangesOverviewSolution
    {
    public class ObjectTypesMenuButton : ToolBarMenuButton, System.Web.UI.IPostBackEventHandler
        {
        #region enum enumObjectTypes
        /// <summary>
        /// One bit per member, fourteen members, so the full set is 0x3FFF.
        /// </summary>
        [Flags]
        public enum enumObjectTypes
            {
            Alert = 0x1,
            ContentType = 0x2,
            Field = 0x4,
            File = 0x8,
            Folder = 0x10,
            Group = 0x20,
            Item = 0x40,
            List = 0x80,
            Navigation = 0x100,
            SecurityPolicy = 0x200,
            Site = 0x400,
            User = 0x800,
            View = 0x1000,
            Web = 0x2000,
            }
        #endregion

        public ObjectTypesMenuButton()
            : base ()
            {
            this.ID = "ObjectTypesMenuButton";
            }

        /// <summary>
        /// Each entry's id is its member name, matching the names the setter joins into the checked
        /// list; None and All match no member, so they never show a checkmark.
        /// </summary>
        protected override void AddMenuItems()
            {
            // UniqueID routes the postback to this control's RaisePostBackEvent, with None, All or
            // a member name as the argument.
            MenuItemTemplate mitNone = AddMenuItem("None", "None", "/_layouts/images/EMPTY.GIF", null, null,
                "__doPostBack('" + this.UniqueID + "','None')");
            MenuItemTemplate mitAll = AddMenuItem("All", "All", "/_layouts/images/EMPTY.GIF", null, null,
                "__doPostBack('" + this.UniqueID + "','All')");
            this.AddMenuItemSeparator();

            foreach (string value in Enum.GetNames(typeof(enumObjectTypes)))
                {
                MenuItemTemplate mit = AddMenuItem(value, value, "/_layouts/images/EMPTY.GIF", null, null,
                    "__doPostBack('" + this.UniqueID + "','" + value + "')");
                }

            base.AddMenuItems();
            }

        protected override void CreateChildControls()
            {
            base.CreateChildControls();

            base.MenuControl.MenuFormat = MenuFormat.Text;

            // The menu control is created anew on each request, so on a postback the stored value
            // is reassigned to put its checkmarks back.
            if (!this.Page.IsPostBack)
                {
                enumObjectTypes ect = (enumObjectTypes)0;
                foreach (string value in Enum.GetNames(typeof(enumObjectTypes)))
                    ect |= (enumObjectTypes)Enum.Parse(typeof(enumObjectTypes), value);
                this.CheckedMenuItemIds = ect;
                }
            else
                this.CheckedMenuItemIds = this.CheckedMenuItemIds;
            }

        public enumObjectTypes CheckedMenuItemIds
            {
            get
                {
                this.EnsureChildControls();
                return (enumObjectTypes)ViewState["CheckedMenuItemIds"];
                }
            set
                {
                ViewState["CheckedMenuItemIds"] = value;

                string sCheckedMenuItemIds = "";
                foreach (string s in Enum.GetNames(typeof(enumObjectTypes)))
                    {
                    enumObjectTypes iObjectType = (enumObjectTypes)Enum.Parse(typeof(enumObjectTypes), s);
                    // Example: File|Folder (0x18) adds "File" then "Folder", giving "File,Folder".
                    if ((value & iObjectType) == iObjectType)
                        {
                        if (sCheckedMenuItemIds.Length != 0) sCheckedMenuItemIds += ",";
                        sCheckedMenuItemIds += s;
                        }
                    }

                // No flags set means an empty list; the checked ids are then set to null, and an
                // exception from that is ignored.
                if (String.IsNullOrEmpty(sCheckedMenuItemIds))
                    {
                    try
                        {
                        base.MenuControl.CheckedMenuItemIds = null;
                        }
                    catch
                        {
                        }
                    }
                else
                    base.MenuControl.CheckedMenuItemIds = sCheckedMenuItemIds;
                }
            }

        void System.Web.UI.IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
            {
            if (eventArgument.Equals("None"))
                CheckedMenuItemIds = 0;
            else if (eventArgument.Equals("All"))
                {
                enumObjectTypes ect = (enumObjectTypes)0;
                foreach (string s in Enum.GetNames(typeof(enumObjectTypes)))
                    ect |= (enumObjectTypes)Enum.Parse(typeof(enumObjectTypes), s);
                CheckedMenuItemIds = ect;
                }
            else
                {
                enumObjectTypes ect = (enumObjectTypes)Enum.Parse(typeof(enumObjectTypes), eventArgument);
                // XOR flips the clicked type alone: File|Folder (0x18) ^ File (0x8) leaves Folder
                // (0x10).
                CheckedMenuItemIds = CheckedMenuItemIds ^ ect;
                }
            }
        }
    }
