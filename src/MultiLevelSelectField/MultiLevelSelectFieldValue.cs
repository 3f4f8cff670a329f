using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint;

namespace MultiLevelSelectField {
    /// <summary>
    /// A field value item for the MultiLevelSelectField
    /// </summary>
    public class MultiLevelSelectFieldValueItem {
        private string _url;

        /// <summary>
        /// Constructor, get the value from the literal value from the field
        /// </summary>
        /// <param name="itemline">the literal value from the field itself</param>
        public MultiLevelSelectFieldValueItem(string itemline) {
            // Only the text before the first tab becomes the Url. Any further tab-separated fields
            // are dropped, and a line without a tab is taken whole. A null itemline throws.
            string[] fields = itemline.Split('\t');
            Url = fields[0];
        }

        /// <summary>
        /// Constructor, for a given item, take the url of the item
        /// </summary>
        /// <param name="listitem">the listitem from which to get the values</param>
        public MultiLevelSelectFieldValueItem(SPListItem listitem) {
            Url = listitem.Url;
        }

        /// <summary>
        /// Server relative Url of the item. If Url is stored locally we are in the same site collection, and can use ListItem to retrieve the item
        /// </summary>
        public string Url {
            get { return _url; }
            set { _url = value; }
        }

        /// <summary>
        /// The list item in the current site
        /// </summary>
        public SPListItem ListItem {
            get {
                if (string.IsNullOrEmpty(Url)) {
                    return null;
                } else {
                    // the item's web stays open for the caller, who disposes the item's ParentList.ParentWeb
                    SPWeb web = SPContext.Current.Site.OpenWeb(Url);
                    return web.GetListItem(Url);
                }
            }
        }

        /// <summary>
        /// SharePoint can't serialize an SPListItem so we get it using the server relative
        /// Url instead. In ListItem the Url property is used on the current site, ie SPContext.Current.Site 
        /// This property use the site we get as an argument to find the list item.
        /// </summary>
        public SPListItem GetListItem(SPSite site) {
            if (string.IsNullOrEmpty(Url)) {
                return null;
            } else {
                // the item's web stays open for the caller, who disposes the item's ParentList.ParentWeb
                SPWeb web = site.OpenWeb(Url);
                return web.GetListItem(Url);
            }
        }

        /// <summary>
        /// Return the Url as a string
        /// </summary>
        /// <returns>The Url of the item</returns>
        public override string ToString() {
            // string.Format turns a null Url into an empty string, so ToString never returns null.
            return string.Format("{0}" , Url);
        }
    }


    /// <summary>
    /// A collection of MultiLevelSelectFieldValueItem instances
    /// </summary>
    public class MultiLevelSelectFieldValue {
        private List<MultiLevelSelectFieldValueItem> _items = new List<MultiLevelSelectFieldValueItem>();

        public MultiLevelSelectFieldValue() {
        }

        public MultiLevelSelectFieldValue(string value) {
            // Empty entries are dropped, so "a\n\nb" yields two items and an empty value yields
            // none. A null value throws.
            string[] lines = value.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string line in lines) {
                Items.Add(new MultiLevelSelectFieldValueItem(line));
            }
        }

        public List<MultiLevelSelectFieldValueItem> Items {
            get { return _items; }
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            foreach (MultiLevelSelectFieldValueItem item in Items) {
                // The newline goes only between items, matching the split in the string
                // constructor. A value written by ToString reads back as the same items as long as
                // no Url holds a tab or a newline.
                if (sb.Length != 0)
                    sb.Append('\n');
                sb.Append(item.ToString());
            }
            return sb.ToString();
        }

        public string ToText(SPSite site) {
            StringBuilder sb = new StringBuilder();
            foreach (MultiLevelSelectFieldValueItem item in Items) {
                // Unlike ListItem, this disposes the web opened for each item. Titles are joined
                // with ';', so two items give "First;Second".
                using (SPWeb web = site.OpenWeb(item.Url)) {
                    SPListItem li = web.GetListItem(item.Url);
                    if (sb.Length != 0)
                        sb.Append(';');
                    sb.Append(li.Title);
                }
            }
            return sb.ToString();
        }
    }
}
