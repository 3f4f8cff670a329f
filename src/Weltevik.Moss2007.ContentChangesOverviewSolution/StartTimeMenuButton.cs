/*
 * Toolbar menu for choosing how far back the change list starts, from one hour to one month, or
 * all. Each menu entry posts back with its enum name; RaisePostBackEvent parses that name into
 * Ago, which stores the choice in view state and marks the matching entry as checked. The default
 * on the first request is one day.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;
using System.Reflection;

using Microsoft.SharePoint.WebControls;
namespace Weltevik.Moss2007.ContentChangesOverviewSolution
{
    public class StartTimeMenuButton : ToolBarMenuButton, IPostBackEventHandler
    {
        public enum EnumAgo
        {
            [Description("All")]
            All,
            [Description("One hour ago")]
            OneHourAgo,
            [Description("One day ago")]
            OneDayAgo,
            [Description("One week ago")]
            OneWeekAgo,
            [Description("Two weeks ago")]
            TwoWeeksAgo,
            [Description("One month ago")]
            OneMonthAgo
        }

        /// <summary>
        /// Reads the Description attribute of an enum value through reflection, e.g. OneWeekAgo
        /// gives 'One week ago'; a value without the attribute falls back to its name.
        /// </summary>
        public static string GetEnumDescription(Enum e)
        {
            FieldInfo field = e.GetType().GetField(e.ToString());

            DescriptionAttribute[] attributes = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes.Length > 0)
            {
                return attributes[0].Description;
            }
            else
            {
                return e.ToString();
            }
        }

        public StartTimeMenuButton()
        {
            this.ID = "StartTimeMenuButton";
        }

        protected override void AddMenuItems()
        {
            foreach (string t in Enum.GetNames(typeof(EnumAgo)))
            {
                EnumAgo ago = (EnumAgo)Enum.Parse(typeof(EnumAgo), t);

                // The enum name is both the menu item ID and the postback argument, so
                // CheckedMenuItemIds and RaisePostBackEvent map back to the same value.
                this.AddMenuItem(t, GetEnumDescription(ago), "/_layouts/images/EMPTY.GIF", GetEnumDescription(ago), null, "__doPostBack('" + this.UniqueID + "','" + t + "')");
            }
            base.AddMenuItems();
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            this.MenuControl.MenuFormat = MenuFormat.TextOnly;

            // On postback the stored value is assigned again so the recreated menu control shows
            // the checked entry from view state.
            if (!this.Page.IsPostBack)
            {
                this.Ago = EnumAgo.OneDayAgo;
            }
            else
            {
                this.Ago = this.Ago;
            }
        }

        public EnumAgo Ago
        {
            get
            {
                // Ensures CreateChildControls has run, so the default is set on the first request
                // before the value is read.
                this.EnsureChildControls();
                return (EnumAgo)ViewState["Ago"];
            }
            set
            {
                ViewState["Ago"] = value;
                this.MenuControl.CheckedMenuItemIds = value.ToString();
            }
        }

        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            // eventArgument is the enum name written into the menu item's postback script;
            // Enum.Parse throws on any other text.
            EnumAgo ago = (EnumAgo)Enum.Parse(typeof(EnumAgo), eventArgument);
            this.Ago = ago;
        }
    }
}
