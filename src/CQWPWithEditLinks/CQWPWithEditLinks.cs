/*
 * A Content Query web part that, while its XSLT arguments are built, hands the XSLT the list's
 * default view URL for users with broad list rights and fills two new link columns in the query
 * results, then rebinds. Each result row's web, list and item are opened from its WebId, ListId
 * and ID values to check the user's rights and build form URLs that lead back to the current page.
 */
using System;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.UI;
using System.Xml.XPath;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.Fields;
using Microsoft.SharePoint.Publishing.WebControls;
using System.Data;
using System.Web.UI.WebControls.WebParts;

namespace CQWPWtihEditLinks
{
    [Guid("5faa0ac8-5b67-43d8-ab04-8ae0be8de693")]
    public class CQWPWithEditLinks : ContentByQueryWebPart
    {
        /// <summary>
        /// Set on the first call and never cleared, so only the first call on an instance does any
        /// work; later calls return before the base method and do not add the link columns a second
        /// time.
        /// </summary>
        private bool rebinding = false;

        public CQWPWithEditLinks()
        {
            // Lets every property of the web part be exported.
            this.ExportMode = WebPartExportMode.All;
        }

        protected override void ModifyXsltArgumentList(ArgumentClassWrapper argList)
        {
            if (rebinding)
                return;
            rebinding = true;

            base.ModifyXsltArgumentList(argList);

            // The view URL parameter is added only when both ListName and WebUrl are set;
            // otherwise the XSLT gets no ListDefaultViewUrl.
            if (!string.IsNullOrEmpty(this.ListName) && !string.IsNullOrEmpty(this.WebUrl))
            {
                using (SPWeb listWeb = SPContext.Current.Site.OpenWeb(this.WebUrl))
                {
                    SPList renderList = listWeb.Lists[this.ListName];

                    // The flags are combined, so the user must hold every one of them for the
                    // check to pass.
                    if (renderList.DoesUserHavePermissions(
                        SPBasePermissions.AddListItems |
                        SPBasePermissions.EditListItems |
                        SPBasePermissions.DeleteListItems |
                        SPBasePermissions.ApproveItems |
                        SPBasePermissions.ManageLists))
                    {
                        argList.AddParameter(
                            "ListDefaultViewUrl",
                            string.Empty,
                            renderList.DefaultViewUrl);
                    }
                }
            }

            if (null != this.Data)
            {
                // The new columns start as null in every row, and a row whose permission check
                // fails keeps null there.
                DataColumn editLinkColumn = this.Data.Columns.Add("ListItemEditUrl", typeof(string));
                DataColumn listItemUrlColumn = this.Data.Columns.Add("ListItemDisplayUrl", typeof(string));

                foreach (DataRow row in this.Data.Rows)
                {
                    // Braces are added around the stored text before parsing, so the columns must
                    // hold bare GUID text.
                    Guid webId = new Guid("{" + row["WebId"].ToString() + "}");
                    Guid listId = new Guid("{" + row["ListId"].ToString() + "}");
                    // int.Parse throws if a row's ID is not a whole number.
                    int listItemId = int.Parse(row["ID"].ToString());

                    using (SPWeb renderListWeb = SPContext.Current.Site.OpenWeb(webId))
                    {

                        SPList listToCheck = renderListWeb.Lists[listId];
                        SPListItem renderListItem = listToCheck.GetItemById(listItemId);

                        if (renderListItem.DoesUserHavePermissions(
                            (SPBasePermissions.EditListItems |
                            SPBasePermissions.ViewFormPages)))
                        {
                            string url = listToCheck.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl;
                            // For example, a display form at /Lists/Tasks/DispForm.aspx and ID 7
                            // give /Lists/Tasks/DispForm.aspx?ID=7&Source= followed by the encoded
                            // current URL, so the form can return the user here.
                            row[listItemUrlColumn] = string.Format(
                                "{0}?ID={1}&Source={2}",
                                url,
                                listItemId,
                                this.Context.Server.UrlEncode(
                                this.Context.Request.RawUrl));
                        }

                        if (renderListItem.DoesUserHavePermissions(
                            (SPBasePermissions.EditListItems |
                             SPBasePermissions.ViewFormPages)))
                        {
                            string editUrl = string.Empty;

                            // The edit form is used only when the item's file is checked out to
                            // the current user; other items, including those with no file, link to
                            // the display form.
                            if (renderListItem.File != null && renderListItem.File.CheckOutStatus != SPFile.SPCheckOutStatus.None &&
                                renderListItem.File.CheckedOutBy.UserToken.CompareUser(renderListWeb.CurrentUser.UserToken))
                            {
                                editUrl = listToCheck.Forms[PAGETYPE.PAGE_EDITFORM].ServerRelativeUrl;
                            }
                            else
                            {
                                editUrl = listToCheck.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl;
                            }

                            row[editLinkColumn] = string.Format(
                                "{0}?ID={1}&Source={2}",
                                editUrl,
                                listItemId,
                                this.Context.Server.UrlEncode(
                                this.Context.Request.RawUrl));
                        }
                    }
                }
                // Rebinds so the rendering uses the rows with their new link columns filled.
                this.DataBind();
            }
        }
    }
}
