// Stand-in for SharePoint's request context: one per request, the site collection and web of the request's URL;
// the form mode comes from the ControlMode query parameter.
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
