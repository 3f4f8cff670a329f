// Stand-in for SharePoint's long operation: the "processing" text while it runs, then the browser is sent on.
using System;
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint
{
    public class SPLongOperation : IDisposable
    {
        private readonly Page page;

        public SPLongOperation(Page page) { this.page = page; }

        public string LeadingHTML { get; set; }
        public string TrailingHTML { get; set; }

        public void Begin()
        {
            page.Response.Write("<html><body><div>" + LeadingHTML + "</div><div>" + TrailingHTML + "</div>");
        }

        public void End(string strRedirectPage)
        {
            page.Response.Write("<script type=\"text/javascript\">window.location.replace(\"" + HttpUtility.JavaScriptStringEncode(strRedirectPage) + "\");</script></body></html>");
            // SharePoint ends the response here (Response.End). Under Mono a catch that throws anew would turn that
            // ThreadAbortException into an error, so the response is ended without one: nothing after this is sent.
            page.Response.Flush();
            page.Response.SuppressContent = true;
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        /// <summary>Ends at the URL; with UseSource at the Source query parameter when the request has one.</summary>
        public void End(string strRedirectPage, Microsoft.SharePoint.Utilities.SPRedirectFlags rgfRedirect, HttpContext context, string strQueryString)
        {
            // strQueryString is ignored in this stub; SharePoint adds it to the URL it redirects
            // to.
            string source = context.Request.QueryString["Source"];
            End((rgfRedirect & Microsoft.SharePoint.Utilities.SPRedirectFlags.UseSource) != 0 && !string.IsNullOrEmpty(source) ? source : strRedirectPage);
        }

        void IDisposable.Dispose() { }
    }
}
