// Stand-in for MOSS Publishing's web: a web with the publishing feature (property __PublishingFeatureActivated),
// its Pages library and its default page (the root folder's welcome page).
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Publishing
{
    public class PublishingWeb
    {
        private PublishingWeb(SPWeb web) { Web = web; }

        public SPWeb Web { get; private set; }
        public string Url { get { return Web.Url; } }

        public static bool IsPublishingWeb(SPWeb web)
        {
            return string.Equals(Convert.ToString(web.AllProperties["__PublishingFeatureActivated"]), "True", StringComparison.OrdinalIgnoreCase);
        }

        public static PublishingWeb GetPublishingWeb(SPWeb web)
        {
            if (!IsPublishingWeb(web))
                throw new ArgumentException("The web " + web.Url + " is not a publishing web.");
            return new PublishingWeb(web);
        }

        public SPList PagesList { get { return Web.Lists["Pages"]; } }

        /// <summary>The variation label whose web holds this web; null outside the variations.</summary>
        public VariationLabel Label { get { return Variations.LabelOf(Web); } }

        /// <summary>Whether the web shows in its parent's navigation (web property, on unless "False").</summary>
        public bool IncludeInCurrentNavigation
        {
            get { return !string.Equals(Convert.ToString(Web.AllProperties["__IncludeInCurrentNavigation"]), "False", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IncludeInGlobalNavigation
        {
            get { return !string.Equals(Convert.ToString(Web.AllProperties["__IncludeInGlobalNavigation"]), "False", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>The welcome page of the web.</summary>
        public SPFile DefaultPage
        {
            get { return Web.RootFolder.WelcomePage == null ? null : Web.GetFile(Web.RootFolder.WelcomePage); }
            set { Web.RootFolder.WelcomePage = value == null ? null : value.Url; }
        }

        public PublishingPageCollection GetPublishingPages()
        {
            PublishingPageCollection pages = new PublishingPageCollection();
            foreach (SPListItem item in PagesList.Items)
                pages.Add(new PublishingPage(item));
            return pages;
        }

        public void Update() { }

        public void Close() { }
    }

    public class PublishingPage
    {
        internal PublishingPage(SPListItem item) { ListItem = item; }

        public SPListItem ListItem { get; private set; }
        public string Url { get { return ListItem.Url; } }

        public DateTime LastModifiedDate
        {
            get { return ListItem["Modified"] is DateTime ? (DateTime)ListItem["Modified"] : ListItem.File.TimeLastModified; }
        }
    }

    public class PublishingPageCollection : List<PublishingPage>
    {
    }
}
