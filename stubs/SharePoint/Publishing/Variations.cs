// Stand-in for MOSS Publishing's variations: the labels are the items of the root web's "Variation Labels" list
// (Title: the label, whose web is /<Title>; Label: its display name; Is_x0020_Source: True for the source label).
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Publishing
{
    public sealed class VariationLabel
    {
        public string Title { get; internal set; }
        public string DisplayName { get; internal set; }
        public bool IsSource { get; internal set; }
    }

    public sealed class Variations
    {
        private readonly SPSite site;

        private Variations(SPSite site) { this.site = site; }

        public static Variations Current { get { return new Variations(SPContext.Current.Site); } }

        /// <summary>
        /// All labels are returned, whatever the user's rights; SharePoint gives only those the
        /// current user can access.
        /// </summary>
        public List<VariationLabel> UserAccessibleLabels
        {
            get
            {
                List<VariationLabel> labels = new List<VariationLabel>();
                if (site.RootWeb.Lists.Exists(delegate(SPList l) { return l.Title == "Variation Labels"; }))
                    foreach (SPListItem item in site.RootWeb.Lists["Variation Labels"].Items)
                        labels.Add(new VariationLabel { Title = item.Title, DisplayName = Convert.ToString(item["Label"]),
                            IsSource = string.Equals(Convert.ToString(item["Is_x0020_Source"]), "True", StringComparison.OrdinalIgnoreCase) });
                return labels;
            }
        }

        /// <summary>The label whose web holds the web.</summary>
        internal static VariationLabel LabelOf(SPWeb web)
        {
            string[] segments = web.ServerRelativeUrl.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string top = segments.Length > 0 ? segments[0] : null;
            return new Variations(web.Site).UserAccessibleLabels.Find(delegate(VariationLabel l) { return string.Equals(l.Title, top, StringComparison.OrdinalIgnoreCase); });
        }
    }
}
