// Stand-in for SharePoint's toolbar menu button: its menu items as links running their client script, the checked
// ones marked; SharePoint's grid and tree views are ASP.NET's.
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public enum MenuFormat { IconWithArrow, Text, TextOnly }

    public class MenuItemTemplate : Control
    {
        public string Text { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public string ClientOnClickScript { get; set; }
        public string ClientOnClickNavigateUrl { get; set; }
    }

    /// <summary>The menu of a menu button: how it shows, and which items are checked (ids, comma separated).</summary>
    public class Menu : Control
    {
        public MenuFormat MenuFormat { get; set; }
        public string CheckedMenuItemIds { get; set; }
    }

    public class ToolBarMenuButton : Control
    {
        private readonly Menu menu = new Menu();
        private readonly List<MenuItemTemplate> items = new List<MenuItemTemplate>();

        public Menu MenuControl { get { return menu; } }

        protected virtual void AddMenuItems() { }

        protected MenuItemTemplate AddMenuItem(string id, string displayName, string imageUrl, string description, string navigateUrl, string onClickScript)
        {
            MenuItemTemplate item = new MenuItemTemplate();
            item.ID = id;
            item.Text = displayName;
            item.ImageUrl = imageUrl;
            item.Description = description;
            item.ClientOnClickNavigateUrl = navigateUrl;
            item.ClientOnClickScript = onClickScript;
            items.Add(item);
            return item;
        }

        protected void AddMenuItemSeparator()
        {
            items.Add(null);
        }

        protected override void CreateChildControls()
        {
            Controls.Add(menu);
            AddMenuItems();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            Page.ClientScript.GetPostBackEventReference(this, "");
        }

        protected override void Render(HtmlTextWriter writer)
        {
            string[] checkedIds = (menu.CheckedMenuItemIds ?? "").Split(',');
            writer.Write("<span id=\"" + ClientID + "\" class=\"ms-menutoolbar\">");
            foreach (MenuItemTemplate item in items)
            {
                if (item == null)
                {
                    writer.Write("<span class=\"ms-menuseparator\">|</span>");
                    continue;
                }
                bool isChecked = Array.IndexOf(checkedIds, item.ID) >= 0;
                // ImageUrl, Description and MenuFormat are not rendered here; SharePoint's menu
                // shows item icons and descriptions.
                writer.Write("<a id=\"" + item.ID + "\" href=\"" + HttpUtility.HtmlAttributeEncode(item.ClientOnClickNavigateUrl ?? "javascript:")
                    + "\" onclick=\"" + HttpUtility.HtmlAttributeEncode(item.ClientOnClickScript) + "\"" + (isChecked ? " class=\"ms-menuchecked\"" : "") + ">"
                    + HttpUtility.HtmlEncode(item.Text) + "</a>");
            }
            writer.Write("</span>");
        }
    }

    public class SPGridView : GridView
    {
    }

    public class SPTreeView : TreeView
    {
    }
}
