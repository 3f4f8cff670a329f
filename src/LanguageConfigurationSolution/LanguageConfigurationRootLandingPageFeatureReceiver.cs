using System.Security.Permissions;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;


namespace LanguageConfigurationSolution {
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>

    class LanguageConfigurationRootLandingPageFeatureReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Used both as the file name in the feature folder and as the name in the root web's root
        /// folder. Deactivation finds the page again by this name.
        /// </summary>
        private const string ROOTLANDINGPAGEFILE="RootLandingPage.aspx";

        /// <summary>
        /// Parent is an SPSite only for a site-scoped feature. Any other parent does nothing.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            //When activated...


            //Please read here before changing anything in the next line:
            //http://msdn.microsoft.com/en-us/library/cc512860.aspx
            SPSite site = properties.Feature.Parent as SPSite;

            if (site == null)
                return;

            //Location and name of the landing page
            string file = System.IO.Path.Combine(properties.Definition.RootDirectory, ROOTLANDINGPAGEFILE);
            // Files.Add with overwrite true replaces a copy left from an earlier activation.
            using (FileStream fs = new FileStream(file,FileMode.Open,FileAccess.Read))
            {
                SPFile spfile = site.RootWeb.RootFolder.Files.Add(ROOTLANDINGPAGEFILE, fs, true);

                // Publishing webs take their home page from DefaultPage; other webs use the root
                // folder's WelcomePage.
                if(PublishingWeb.IsPublishingWeb(site.RootWeb))                
                {
                    //If the current web (site.Rootweb) is a publishing web...
                    PublishingWeb pWeb = PublishingWeb.GetPublishingWeb(site.RootWeb);

                    //Spencify a new default page
                    pWeb.DefaultPage = spfile;

                    //Update the publishing web
                    pWeb.Update();
                }
                else
                {
                    //if the current web (site.RootWeb) is not publishing

                    //Get a hold on the spfolder
                    SPFolder folder = site.RootWeb.RootFolder;

                    //Set the welcome page
                    folder.WelcomePage = spfile.Url;

                    //and update the ffolder
                    folder.Update();
                }
            }
        }


        /// <summary>
        /// On a publishing web the default page is reset only when it still points at the landing
        /// page. The first other publishing page becomes the default, or null if there is none. On
        /// other webs the welcome page is cleared unconditionally.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {

            //When deactivating this feature...


            //Please read here before changing anything in the next line:
            //http://msdn.microsoft.com/en-us/library/cc512860.aspx
            SPSite site = properties.Feature.Parent as SPSite;

            if (site == null)
                return;

            SPFile file =null;

            // A failed file lookup leaves file null and the exception is swallowed. Once the file
            // has been obtained, any later exception is rethrown.
            try
            {

                //This line fail and write to log if the file is not present. Catching errors...
                file = site.RootWeb.RootFolder.Files[ROOTLANDINGPAGEFILE];

                if (file != null)
                {
                    if (PublishingWeb.IsPublishingWeb(site.RootWeb))
                    {
                        //Perform checks for publishing web...
                        PublishingWeb pWeb = PublishingWeb.GetPublishingWeb(site.RootWeb);

                        //Look for RootLandingPage.aspx
                        if (file != null &&
                            pWeb != null &&
                            pWeb.DefaultPage != null &&
                            pWeb.DefaultPage.UniqueId == file.UniqueId)
                        {
                            //Default page is RootLandingPage.aspx...

                            //Find any other aspx pages, other than the new one
                            SPFile otherfile = null;
                            // The landing page itself is skipped by comparing UniqueId.
                            foreach (PublishingPage page in pWeb.GetPublishingPages())
                            {
                                if (page.ListItem.File != null && page.ListItem.File.UniqueId != file.UniqueId)
                                {
                                    otherfile = page.ListItem.File;
                                    //break since we only need one file
                                    break;
                                }
                            }

                            //specify a new page for RootWeb
                            pWeb.DefaultPage = otherfile;

                            //Perform the update
                            pWeb.Update();
                        }
                    }
                    else
                    {
                        //if the current web (site.RootWeb) is not publishing

                        //Get a hold on the spfolder
                        SPFolder folder = site.RootWeb.RootFolder;

                        //Set the welcome page
                        folder.WelcomePage = null;

                        //and update the ffolder
                        folder.Update();
                    }

                    //Actually delete the file
                    //If this is not deleted the SPWeb object (site.RootWeb) will fail if you re-activate the feature
                    file.Delete();
                }
            }catch{ if (file != null) throw; }
        }


        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }


        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
