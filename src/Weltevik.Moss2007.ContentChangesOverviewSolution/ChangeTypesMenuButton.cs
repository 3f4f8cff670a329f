/*
 * Shows a text menu of change types in which each entry switches one flag of a bit set kept in
 * view state, plus None and All entries that clear or set every flag at once. A click posts back
 * to this control, RaisePostBackEvent works out the new flags, and the CheckedMenuItemIds setter
 * stores them and mirrors them to the menu's checkmarks as a comma list of member names.
 * CreateChildControls checks every type on the first request and, on postbacks, copies the stored
 * flags onto the newly built menu.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Weltevik.Moss2007.ContentChangesOverviewSolution
    {
    public class ChangeTypesMenuButton : ToolBarMenuButton, System.Web.UI.IPostBackEventHandler
        {
        #region enum enumChangeTypes
        /// <summary>
        /// Each member is its own power of two, so any mix fits in one value; all fifteen together
        /// make 0x7FFF.
        /// </summary>
        [Flags]
        public enum enumChangeTypes
            {
            Add = 0x1,
            Navigation = 0x2,
            GroupMembershipAdd = 0x4,
            RoleDefinitionAdd = 0x8,
            Delete = 0x10,
            Restore = 0x20,
            GroupMembershipDelete = 0x40,
            RoleDefinitionDelete = 0x80,
            Move = 0x100,
            SystemUpdate = 0x200,
            RoleAssignmentAdd = 0x400,
            RoleDefinitionUpdate = 0x800,
            Rename = 0x1000,
            Update = 0x2000,
            RoleAssignmentDelete = 0x4000,
            }
        #endregion

        public ChangeTypesMenuButton()
            : base ()
            {
            this.ID = "ChangeTypesMenuButton";
            }

        /// <summary>
        /// Item ids are the enum member names, the same strings the CheckedMenuItemIds setter
        /// writes, so checkmarks land on the matching entries; None and All are not member names
        /// and are never shown as checked.
        /// </summary>
        protected override void AddMenuItems()
            {
            // The script posts back to this control by its UniqueID, and the second argument
            // arrives in RaisePostBackEvent as eventArgument.
            MenuItemTemplate mitNone = AddMenuItem("None", "None", "/_layouts/images/EMPTY.GIF", null, null,
                "__doPostBack('" + this.UniqueID + "','None')");
            MenuItemTemplate mitAll = AddMenuItem("All", "All", "/_layouts/images/EMPTY.GIF", null, null,
                "__doPostBack('" + this.UniqueID + "','All')");
            this.AddMenuItemSeparator();

            foreach (string value in Enum.GetNames(typeof(enumChangeTypes)))
                {
                MenuItemTemplate mit = AddMenuItem(value, value, "/_layouts/images/EMPTY.GIF", null, null, null);
                mit.ClientOnClickScript = "__doPostBack('" + this.UniqueID + "','" + value + "')";
                }

            base.AddMenuItems();
            }

        protected override void CreateChildControls()
            {
            base.CreateChildControls();

            base.MenuControl.MenuFormat = MenuFormat.Text;

            // A postback rebuilds the menu without checkmarks, so the else branch writes the
            // view-state value back to restore them.
            if (!this.Page.IsPostBack)
                {
                enumChangeTypes ect = (enumChangeTypes)0;
                foreach (string value in Enum.GetNames(typeof(enumChangeTypes)))
                    ect |= (enumChangeTypes)Enum.Parse(typeof(enumChangeTypes), value);
                this.CheckedMenuItemIds = ect;
                }
            else
                this.CheckedMenuItemIds = this.CheckedMenuItemIds;
            }

        public enumChangeTypes CheckedMenuItemIds
            {
            get
                {
                this.EnsureChildControls();
                return (enumChangeTypes)ViewState["CheckedMenuItemIds"];
                }
            set
                {
                ViewState["CheckedMenuItemIds"] = value;

                string sCheckedMenuItemIds = "";
                foreach (string s in Enum.GetNames(typeof(enumChangeTypes)))
                    {
                    enumChangeTypes iChangeType = (enumChangeTypes)Enum.Parse(typeof(enumChangeTypes), s);
                    // Example: 0x11 passes for Add and Delete and yields "Add,Delete", in
                    // Enum.GetNames order.
                    if ((value & iChangeType) == iChangeType)
                        {
                        if (sCheckedMenuItemIds.Length != 0) sCheckedMenuItemIds += ",";
                        sCheckedMenuItemIds += s;
                        }
                    }
                // A zero value gives an empty list, so the checked ids are cleared instead, and
                // any exception from clearing is swallowed.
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
                enumChangeTypes ect = (enumChangeTypes)0;
                foreach (string s in Enum.GetNames(typeof(enumChangeTypes)))
                    ect |= (enumChangeTypes)Enum.Parse(typeof(enumChangeTypes), s);
                CheckedMenuItemIds = ect;
                }
            else
                {
                enumChangeTypes ect = (enumChangeTypes)Enum.Parse(typeof(enumChangeTypes), eventArgument);
                // XOR switches only the clicked type: Add|Delete (0x11) ^ Delete (0x10) leaves Add
                // (0x1).
                CheckedMenuItemIds = CheckedMenuItemIds ^ ect;
                }
            }
        }
    }
