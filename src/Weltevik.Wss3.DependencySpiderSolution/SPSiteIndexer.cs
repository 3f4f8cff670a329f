/*
 * Records the anonymously readable files of a site collection as resources in a DependencyMap.
 * Index visits each web in the collection that allows anonymous access, walks its folders depth
 * first, and indexes each file whose list grants ViewListItems to anonymous users. Each such file
 * is added once per alternate URL of the web application through the delegate given at
 * construction, and every resulting row gets the file's UniqueId.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;


namespace Weltevik.Wss3.DependencySpiderSolution
{
    public class SPSiteIndexer
    {
        private DependencyMap dependencymap;
        private AddOrGetResourceDelegate addorgetresource;
        /// <summary>
        /// Counts indexed files, not URLs, and is never reset, so it keeps growing across Index
        /// calls.
        /// </summary>
        public long IndexCount;

        public SPSiteIndexer(DependencyMap dependencymap, AddOrGetResourceDelegate addorgetresource)
        {
            this.dependencymap = dependencymap;
            this.addorgetresource = addorgetresource;
        }

        private void IndexSiteCollectionFile(SPSite site, SPFile file)
        {
            DependencyMap.ResourceRow row;

            // One row per alternate URL: a web application with two incoming URLs gives two rows
            // for the same file, both with the same SPID.
            foreach (SPAlternateUrl alternate in site.WebApplication.AlternateUrls)
            {
                // With a null delegate nothing is recorded, although Index still counts the file.
                if (addorgetresource != null)
                {
                    var url = SPUrlUtility.CombineUrl(alternate.IncomingUrl, file.ServerRelativeUrl);
                    Trace.WriteLine(string.Format("Adding \"{0}\" to map.", url));

                    row = addorgetresource(dependencymap, url);

                    row.SPID = file.UniqueId;
                }
            }
        }

        /// <summary>
        /// Yields lazily in pre-order: each folder comes before its subfolders, at any depth.
        /// </summary>
        internal static IEnumerable<SPFolder> AllFolders(SPFolderCollection folders)
        {
            foreach (SPFolder folder in folders)
            {
                yield return folder;
                foreach (SPFolder subfolder in AllFolders(folder.SubFolders))
                    yield return subfolder;
            }
        }

        public void Index(SPSite sitecollection)
        {
            foreach (SPWeb web in sitecollection.AllWebs)
            {
                // Webs without anonymous access are skipped; each SPWeb from AllWebs is disposed
                // here because the loop opens it.
                if (web.AllowAnonymousAccess == false)
                {
                    web.Dispose();
                    continue;
                }

                foreach (SPFolder folder in AllFolders(web.Folders))
                {
                    foreach (SPFile file in folder.Files)
                    {
                        // If file acesible as anonymous add to indexing
                        try
                        {
                            // ViewListItems must be set in the list's anonymous permission mask;
                            // files with no list item are skipped.
                            if (file.Item != null && file.Item.ParentList != null && (file.Item.ParentList.AnonymousPermMask64 & SPBasePermissions.ViewListItems) == SPBasePermissions.ViewListItems)
                            {
                                IndexSiteCollectionFile(sitecollection, file);

                                ++IndexCount;
                            }
                        }
                        catch (Exception)
                        {
                            // Any exception while checking or indexing a file is traced and that
                            // file skipped, so one failure does not stop the walk.
                            Trace.WriteLine(String.Format("Unable to Index \"{0}\" in web \"{1}\"", file.Url, web.Url));
                        }
                    }
                }
                web.Dispose();
            }
        }

    }
}
