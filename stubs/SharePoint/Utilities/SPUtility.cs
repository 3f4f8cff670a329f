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

        public static string NoEncode(string value) { return value; }

        /// <summary>The text as the inside of a JavaScript string literal.</summary>
        public static string EcmaScriptStringLiteralEncode(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n");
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

namespace Microsoft.SharePoint
{
    /// <summary>SharePoint's localized strings. The stand-in has no resource files: a string is its name.</summary>
    public static class SPResource
    {
        public static string GetString(string name, params object[] values)
        {
            return values.Length == 0 ? name : string.Format(name, values);
        }
    }
}
