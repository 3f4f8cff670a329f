// Stand-in for SharePoint's utilities (namespace Microsoft.SharePoint.Utilities).
namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>Sends the browser to the URL (302) and ends the response.</summary>
        public static bool Redirect(string url, SPRedirectFlags flags, System.Web.HttpContext context)
        {
            context.Response.Redirect(url, true);
            return true;
        }
    }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(string value)
        {
            return System.Web.HttpUtility.HtmlEncode(value);
        }
    }

    public enum SPRedirectFlags { Default = 0, UseSource = 1 }

    public static class SPUrlUtility
    {
        /// <summary>The two parts with one slash between them.</summary>
        public static string CombineUrl(string baseUrlPath, string additionalNodes)
        {
            return baseUrlPath.TrimEnd('/') + "/" + (additionalNodes ?? "").TrimStart('/');
        }
    }
}
