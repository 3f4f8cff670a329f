// Stand-in for SharePoint's request context: one per request, the site collection and web of the request's URL;
// the form mode comes from the list form (NewForm, EditForm, DispForm) or the ControlMode query parameter.
using System;
using System.Web;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        private readonly SPFormContext formContext = new SPFormContext();

        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null) return null;
                SPContext context = (SPContext)http.Items[typeof(SPContext)];
                if (context == null)
                {
                    context = new SPContext();
                    try
                    {
                        context.site = new SPSite(http.Request.Url.ToString());
                        context.web = context.site.OpenWeb();
                        context.FindListItem(http.Request);
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                    }
                    string mode = http.Request.QueryString["ControlMode"];
                    if (!string.IsNullOrEmpty(mode))
                        context.formContext.FormMode = (SPControlMode)Enum.Parse(typeof(SPControlMode), mode, true);
                    http.Items[typeof(SPContext)] = context;
                }
                return context;
            }
        }

        private SPSite site;
        private SPWeb web;

        public SPFormContext FormContext { get { return formContext; } }
        public SPSite Site { get { return site; } }
        public SPWeb Web { get { return web; } }
        public SPList List { get; private set; }

        /// <summary>The item of a list form (the list's URL with ?ID=) or of a page stored in a library.</summary>
        public SPListItem ListItem { get; private set; }

        private void FindListItem(HttpRequest request)
        {
            string path = request.Url.AbsolutePath;
            foreach (SPList list in web.Lists)
                if (SPSite.IsBelow(path, list.RootFolder.ServerRelativeUrl))
                {
                    List = list;
                    // The list forms: NewForm.aspx makes a new item; EditForm.aspx and DispForm.aspx show the item ?ID=.
                    string form = path.Substring(path.LastIndexOf('/') + 1).ToLowerInvariant();
                    if (form == "newform.aspx") { formContext.FormMode = SPControlMode.New; ListItem = list.Items.Add(); }
                    if (form == "editform.aspx") formContext.FormMode = SPControlMode.Edit;
                    SPFile file = web.GetFile(path);
                    if (file.Exists)
                        ListItem = file.Item;
                    else if (request.QueryString["ID"] != null)
                        foreach (SPListItem item in list.Items)
                            if (item.ID.ToString() == request.QueryString["ID"])
                                ListItem = item;
                }
        }
    }

    public class SPFormContext
    {
        private SPControlMode formMode = SPControlMode.Display;

        public SPControlMode FormMode
        {
            get { return formMode; }
            set { formMode = value; }
        }
    }
}
