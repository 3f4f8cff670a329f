/*
 * Turns one SharePoint change-log entry into a RetrievedChangeInfo by opening the web it belongs
 * to, looking up the changed object and reading its title and URL. When the lookup throws,
 * GetHiddenObjectUrl reads a URL by reflection from SPChange's private m_row field and uses that.
 * The GetChangeUser overloads find who made a change by matching the change time exactly against
 * creation, modification and version times, and pass on from list to root folder, folder to item
 * and file to item when they find no match. Each opened SPWeb is disposed in a finally block, and
 * fields left unresolved stay null.
 */
using System;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Weltevik.Moss2007.ContentChangesOverviewSolution
    {
    public class SPChangeHelper
        {
        /// <summary>
        /// Returns null if the private field is absent, if the row does not have exactly 15
        /// entries, or if entry 10 is DBNull; otherwise it returns entry 10 as a string.
        /// </summary>
        private static String GetHiddenObjectUrl(SPChange change)
            {
            FieldInfo fi = typeof(SPChange).GetField("m_row", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fi != null)
                {
                object[] arrRow = (object[])fi.GetValue(change);
                if (arrRow.Length != 15)
                    return null;
                if (arrRow[10] is DBNull)
                    return null;
                return (String)arrRow[10];
                }
            else
                return null;
            }

        /// <summary>
        /// Checks creation before modification, so a web whose creation and last-modified times
        /// both equal the change time is reported as "(Created)". Returns an empty string when
        /// neither time matches.
        /// </summary>
        private static String GetChangeUser(SPChange change, SPWeb web)
            {
            String user = String.Empty;
            if (web.Created.Equals(change.Time))
                {
                user = web.Author.Name + " (Created)";
                return user;
                }
            // The root folder's vti_timelastmodified and vti_modifiedby properties stand in for
            // the web's own modification data.
            DateTime dt = (DateTime)web.RootFolder.Properties["vti_timelastmodified"];
           if (dt.Equals(change.Time))
                {
                if (!String.IsNullOrEmpty((String)web.RootFolder.Properties["vti_modifiedby"]))
                    {
                    user = (String)web.RootFolder.Properties["vti_modifiedby"] + " (Modified)";
                    return user;
                    }
                }

            return user;
            }

        /// <summary>
        /// Only the creation time is checked on the list itself; any other match is left to the
        /// root folder overload.
        /// </summary>
        private static String GetChangeUser(SPChange change, SPList list)
            {
            String user = String.Empty;

            if (list.Created.Equals(change.Time))
                {
                user = list.Author.Name + " (Created)";
                return user;
                }

            if (list.RootFolder != null)
                {
                user = GetChangeUser(change, list.RootFolder);
                }
            return user;
            }

        /// <summary>
        /// Tries the folder's own modification properties first, then the folder's list item.
        /// </summary>
        private static String GetChangeUser(SPChange change,SPFolder folder)
            {
            String user = String.Empty;

            DateTime dt = (DateTime)folder.Properties["vti_timelastmodified"];
            if (dt.Equals(change.Time))
                {
                if (!String.IsNullOrEmpty((String)folder.Properties["vti_modifiedby"]))
                    {
                    user = (String)folder.Properties["vti_modifiedby"] + " (Modified)";
                    return user;
                    }
                }


            // Exceptions from reading folder.Item are swallowed, so a folder without a usable item
            // just yields an empty string.
            try
                {
                if (folder.Item != null)
                    {
                    user = GetChangeUser(change, folder.Item);
                    }
                }
            catch
                {
                }

            return user;
            }

        /// <summary>
        /// Checks the version history first, then creation and modification times, then the file's
        /// list item, and stops at the first exact time match.
        /// </summary>
        private static String GetChangeUser(SPChange change, SPFile file)
            {
            String user = String.Empty;

            // A match gives text such as "<name> (Draft 1.1)", built from the version's creator,
            // level and label.
            foreach (SPFileVersion version in file.Versions)
                {
                DateTime dt = version.Created;
                if (dt.CompareTo(change.Time) == 0)
                    {
                    user = version.CreatedBy.Name+" ("+version.Level.ToString()+" "+version.VersionLabel+")";
                    return user;
                    }
                }

            if (file != null)
                {
                DateTime dt = file.TimeCreated;
                if (dt.Equals(change.Time))
                    {
                    if (file.Author != null)
                        {
                        user = file.Author.Name + " (Created)";
                        return user;
                        }
                    }

                dt = file.TimeLastModified;
                if (dt.Equals(change.Time))
                    {
                    if (file.ModifiedBy != null)
                        {
                        user = file.ModifiedBy.Name + " (Modified)";
                        return user;
                        }
                    }
                }

            // Reached only if no time on the file matched; the list item overload may still find a
            // version.
            if (file.Item != null)
                {
                user = GetChangeUser(change, file.Item);
                }

            return user;
            }

        /// <summary>
        /// Version history is read only when the parent list has versioning on; after that, only
        /// items backed by a file can match on creation or modification time.
        /// </summary>
        private static String GetChangeUser(SPChange change, SPListItem listitem)
            {
            String user = String.Empty;

            if (listitem.ParentList.EnableVersioning)
                {
                foreach (SPListItemVersion version in listitem.Versions)
                    {
                    if (version.Created.CompareTo(change.Time) == 0)
                        {
                        // The version's CreatedBy is a lookup value, so its LookupValue supplies
                        // the display name.
                        user = version.CreatedBy.LookupValue+" ("+version.Level.ToString()+" "+version.VersionLabel+")";
                        return user;
                        }
                    }
                }

            if (listitem.File != null)
                {
                if (listitem.File.TimeCreated.Equals(change.Time))
                    {
                    user = listitem.File.Author.Name + " (Created)";
                    return user;
                    }
                if (listitem.File.TimeLastModified.Equals(change.Time))
                    {
                    user = listitem.File.ModifiedBy.Name + " (Modified)";
                    return user;
                    }
                }

            return user;
            }

        /// <summary>
        /// The first matching change type wins; a change of any other type comes back with every
        /// field null. Most branches have two levels of fallback: an inner catch that runs while
        /// the web is still open and can prefix the web's URL, and an outer catch for when the web
        /// itself could not be opened.
        /// </summary>
        public static RetrievedChangeInfo GetChangeInfo(SPChange change, SPSite site)
            {
            RetrievedChangeInfo information = new RetrievedChangeInfo();

            if (change is SPChangeFolder)
                {
                try
                    {
                    SPChangeFolder changeFolder = (SPChangeFolder)change;
                    SPWeb web = site.OpenWeb(changeFolder.WebId);
                    try
                        {
                        SPFolder folder = web.GetFolder(changeFolder.UniqueId);

                        information.objectTitle = folder.Name;
                        information.objectUrl = folder.ServerRelativeUrl;
                        information.user=GetChangeUser(change, folder);
                        }
                    catch
                        {
                        // The catch runs before the finally, so web.ServerRelativeUrl is still
                        // usable here to prefix the reflected URL.
                        String url = GetHiddenObjectUrl(change);
                        if (!String.IsNullOrEmpty(url))
                            {
                            information.objectTitle = SPUrlUtility.CombineUrl(web.ServerRelativeUrl, url);
                            information.objectUrl = SPUrlUtility.CombineUrl(web.ServerRelativeUrl, url);
                            }
                        }
                    finally
                        {
                        if (web != null)
                            web.Dispose();
                        }

                    }
                catch
                    {
                    // Reached when OpenWeb or the inner catch throws; the reflected URL is used as
                    // it is, with no prefix.
                    String url = GetHiddenObjectUrl(change);
                    if (!String.IsNullOrEmpty(url))
                        {
                        information.objectTitle = url;
                        information.objectUrl = url;
                        }
                    }
                }
            else if (change is SPChangeView)
                {
                try
                    {
                    SPChangeView changeView = (SPChangeView)change;

                    SPWeb web = site.OpenWeb(changeView.WebId);
                    try
                        {
                        SPList list = web.Lists[changeView.ListId];
                        // There is no inner catch here: a failed list or view lookup goes straight
                        // to the outer catch and its unprefixed URL. No user is worked out for
                        // views.
                        SPView view = list.Views[changeView.Id];

                        information.objectTitle = view.Title;
                        information.objectUrl = view.ServerRelativeUrl;
                        }
                    finally
                        {
                        if (web != null)
                            web.Dispose();
                        }
                    }
                catch
                    {
                    String url = GetHiddenObjectUrl(change);
                    if (!String.IsNullOrEmpty(url))
                        {
                        information.objectTitle = url;
                        information.objectUrl = url;
                        }
                    }
                }
            else if (change is SPChangeFile)
                {
                try
                    {
                    SPChangeFile changeFile = (SPChangeFile)change;
                    SPWeb web = site.OpenWeb(changeFile.WebId);
                    try
                        {
                        // A failed file lookup falls back to the reflected URL prefixed with the
                        // web's URL; if opening the web fails, the outer catch uses it unprefixed.
                        SPFile file = web.GetFile(changeFile.UniqueId);

                        information.objectTitle = file.Name;
                        information.objectUrl = file.ServerRelativeUrl;
                        information.user=GetChangeUser(change, file);
                        }
                    catch
                        {
                        String url = GetHiddenObjectUrl(change);
                        if (!String.IsNullOrEmpty(url))
                            {
                            information.objectTitle = SPUrlUtility.CombineUrl(web.ServerRelativeUrl, url);
                            information.objectUrl = SPUrlUtility.CombineUrl(web.ServerRelativeUrl, url);
                            }
                        }
                    finally
                        {
                        if (web != null)
                            web.Dispose();
                        }
                    }
                catch
                    {
                    String url = GetHiddenObjectUrl(change);
                    if (!String.IsNullOrEmpty(url))
                        {
                        information.objectTitle = url;
                        information.objectUrl = url;
                        }
                    }
                }
            else if (change is SPChangeGroup)
                {
                try
                    {
                    SPChangeGroup changeGroup = (SPChangeGroup)change;
                    // OpenWeb with no argument is used because the group is looked up by id alone;
                    // if that fails, the catch leaves every field null.
                    SPWeb web = site.OpenWeb();
                    try
                        {
                        SPGroup group = web.Groups.GetByID(changeGroup.Id);

                        information.objectTitle = group.Name;
                        // The link goes to people.aspx filtered by the group id, under the web's
                        // URL.
                        information.objectUrl = SPUrlUtility.CombineUrl(web.ServerRelativeUrl, "/_layouts/people.aspx?MembershipGroupId=" + group.ID);
                        }
                    finally
                        {
                        if (web != null)
                            web.Dispose();
                        }
                    }
                catch
                    {
                    }
                }
            else if (change is SPChangeField)
                {
                try
                    {
                    SPChangeField changeField = (SPChangeField)change;
                    SPWeb web = site.OpenWeb(changeField.WebId);
                    try
                        {
                        // The field is looked up in the web's field collection, and the link
                        // passes its internal name to fldedit.aspx. Failures leave every field
                        // null.
                        SPField field = web.Fields[changeField.Id];

                        information.objectTitle = field.Title;
                        information.objectUrl = SPUrlUtility.CombineUrl(web.ServerRelativeUrl, "/_layouts/fldedit.aspx?field=" + field.InternalName);
                        }
                    finally
                        {
                        if (web != null)
                            web.Dispose();
                        }
                    }
                catch
                    {
                    }
                }
            else if (change is SPChangeUser)
                {
                try
                    {
                    SPChangeUser changeUser = (SPChangeUser)change;
                    SPWeb web = site.OpenWeb();
                    try
                        {
                        // The user is looked up in AllUsers by id and linked to userdisp.aspx;
                        // failures leave every field null.
                        SPUser user = web.AllUsers.GetByID(changeUser.Id);

                        information.objectTitle = user.Name;
                        information.objectUrl = SPUrlUtility.CombineUrl(web.ServerRelativeUrl, "/_layouts/userdisp.aspx?ID=" + user.ID.ToString());
                        }
                    finally
                        {
                        if (web != null)
                            web.Dispose();
                        }
                    }
                catch
                    {
                    }
                }
            else if (change is SPChangeContentType)
                {
                try
                    {
                    SPChangeContentType changeContentType = (SPChangeContentType)change;
                    SPWeb web = site.OpenWeb(changeContentType.WebId);
                    try
                        {
                        // The content type is looked up by its id, and the same id in string form
                        // is passed to ManageContentType.aspx.
                        SPContentType contentType = web.ContentTypes[changeContentType.Id];

                        information.objectTitle = contentType.Name;
                        information.objectUrl = SPUrlUtility.CombineUrl(web.ServerRelativeUrl, "/_layouts/ManageContentType.aspx?ctype=" + contentType.Id.ToString());
                        }
                    finally
                        {
                        if (web != null)
                            web.Dispose();
                        }
                    }
                catch
                    {
                    }
                }
            else if (change is SPChangeSite)
                {
                try
                    {
                    SPChangeSite changeSite = (SPChangeSite)change;
                    // Site changes are shown as the site's own server-relative URL, used for both
                    // title and link.
                    information.objectTitle = site.ServerRelativeUrl;
                    information.objectUrl = site.ServerRelativeUrl;
                    }
                catch
                    {
                    }
                }
            else if (change is SPChangeWeb)
                {
                try
                    {
                    SPChangeWeb changeWeb = (SPChangeWeb)change;
                    // The change's own Id is the id of the web that was opened here.
                    SPWeb web = site.OpenWeb(changeWeb.Id);
                    try
                        {
                        information.objectTitle = web.Title;
                        information.objectUrl = web.ServerRelativeUrl;
                        information.user=GetChangeUser(change, web);
                        }
                    finally
                        {
                        if (web != null)
                            web.Dispose();
                        }
                    }
                catch
                    {
                    String url = GetHiddenObjectUrl(change);
                    if (!String.IsNullOrEmpty(url))
                        {
                        information.objectTitle = url;
                        // Only the link is prefixed with the site's URL; the title keeps the bare
                        // reflected value.
                        information.objectUrl = SPUrlUtility.CombineUrl(site.ServerRelativeUrl, url);
                        }
                    }
                }
            else if (change is SPChangeList)
                {
                try
                    {
                    SPChangeList changeList = (SPChangeList)change;
                    SPWeb web = site.OpenWeb(changeList.WebId);
                    try
                        {
                        SPList list = web.Lists[changeList.Id];

                        information.objectTitle = list.Title;
                        // The list links to its default view rather than its root folder.
                        information.objectUrl = list.DefaultViewUrl;
                        information.user=GetChangeUser(change, list);
                        }
                    catch
                        {
                        // Unlike the folder and file branches, this inner fallback prefixes the
                        // link with the site's URL, not the web's.
                        String url = GetHiddenObjectUrl(change);
                        if (!String.IsNullOrEmpty(url))
                            {
                            information.objectTitle = url;
                            information.objectUrl = SPUrlUtility.CombineUrl(site.ServerRelativeUrl, url);
                            }
                        }
                    finally
                        {
                        if (web != null)
                            web.Dispose();
                        }
                    }
                catch
                    {
                    String url = GetHiddenObjectUrl(change);
                    if (!String.IsNullOrEmpty(url))
                        {
                        information.objectTitle = url;
                        information.objectUrl = url;
                        }
                    }
                }
            else if (change is SPChangeItem)
                {
                try
                    {
                    SPChangeItem changeItem = (SPChangeItem)change;
                    SPWeb web = site.OpenWeb(changeItem.WebId);
                    try
                        {
                        SPList list = web.Lists[changeItem.ListId];
                        SPListItem item = list.GetItemByUniqueId(changeItem.UniqueId);

                        // Items with an empty title are shown by their URL inside the web.
                        if (!String.IsNullOrEmpty(item.Title))
                            information.objectTitle = item.Title;
                        else
                            information.objectTitle = item.Url;
                        information.objectUrl = SPUrlUtility.CombineUrl(web.ServerRelativeUrl, item.Url);
                        information.user = GetChangeUser(change, item);
                        }
                    catch
                        {
                        String url = GetHiddenObjectUrl(change);
                        if (!String.IsNullOrEmpty(url))
                            {
                            // Both fallbacks for items prefix the site's URL to title and link
                            // alike.
                            information.objectTitle = SPUrlUtility.CombineUrl(site.ServerRelativeUrl, url);
                            information.objectUrl = SPUrlUtility.CombineUrl(site.ServerRelativeUrl, url);
                            }
                        }
                    finally
                        {
                        if (web != null)
                            web.Dispose();
                        }
                    }
                catch
                    {
                    String url = GetHiddenObjectUrl(change);
                    if (!String.IsNullOrEmpty(url))
                        {
                        information.objectTitle = SPUrlUtility.CombineUrl(site.ServerRelativeUrl, url);
                        information.objectUrl = SPUrlUtility.CombineUrl(site.ServerRelativeUrl, url);
                        }
                    }
                }
            else if (change is SPChangeSecurityPolicy)
                {
                // This branch has no try block; the result is always the site's server-relative
                // URL.
                SPChangeSecurityPolicy changeSecurityPolicy = (SPChangeSecurityPolicy)change;
                information.objectTitle = site.ServerRelativeUrl;
                information.objectUrl = site.ServerRelativeUrl;
                }

            return information;
            }
        }
    }
