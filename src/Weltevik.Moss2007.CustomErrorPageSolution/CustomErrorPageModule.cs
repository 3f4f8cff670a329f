/*
 * An HTTP module that handles the application's Error event. It writes the last server error and
 * any inner exception to debug output. Inside a SharePoint request, it then looks up the error
 * page URL, starting at the current web and climbing through its parents. When that URL is
 * non-empty, the module replaces the failed response by transferring to it.
 */
using System;
using System.Web;
using Microsoft.SharePoint;


namespace Weltevik.Moss2007.CustomErrorPageSolution
{
    public class CustomErrorPageModule : IHttpModule
    {
        private const string CUSTOMERRORPAGE = "CustomErrorPage";

        void IHttpModule.Dispose()
        {
        }

        void IHttpModule.Init(HttpApplication context)
        {
            System.Diagnostics.Debug.WriteLine("CustomErrorPageModule: Init");

            context.Error += new EventHandler(Application_Error);
        }

        private void CustomErrorPageModule_Error(object sender, EventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("CustomErrorPageModule: Page Error");
        }

        public void Application_Error(Object sender, EventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("CustomErrorPageModule: Application Error");

            HttpContext context = HttpContext.Current;
            Exception ex = context.Server.GetLastError();
            string timestamp = DateTime.Now.ToString("ddMMyyyy-HHmmfff");

            string logEntry = ex.Message + Environment.NewLine + "Stack Trace: " + ex.StackTrace;

            System.Diagnostics.Debug.WriteLine(logEntry);

            if (ex.InnerException != null)
            {
                System.Diagnostics.Debug.WriteLine(ex.InnerException.ToString());
            }

            // Requests without a SharePoint context keep ASP.NET's normal error handling.
            if (SPContext.Current == null)
            {
                return;
            }

            string defaultPage = CustomErrorPageHelper.GetCustomErrorPageUrl(SPContext.Current.Web, true);

            // A null result (nothing set up the chain) or an empty one (disabled) leaves the error
            // in place.
            if (!String.IsNullOrEmpty(defaultPage))
            {
                // Clearing the error stops ASP.NET from rendering its own error page. Clearing the
                // response drops any partial output before the transfer.
                context.ClearError();
                context.Response.Clear();
                context.Server.Transfer(defaultPage);
            }
        }
    }
}
