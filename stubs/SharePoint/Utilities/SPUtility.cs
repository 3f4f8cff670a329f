// Stand-in for SharePoint's utilities (namespace Microsoft.SharePoint.Utilities).
namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
    }

    public enum SPRedirectFlags { Default = 0, UseSource = 1 }

    public static class SPUrlUtility
    {
        /// <summary>The two parts with one slash between them.</summary>
        public static string CombineUrl(string baseUrlPath, string additionalNodes)
        {
            return baseUrlPath.TrimEnd('/') + "/" + additionalNodes.TrimStart('/');
        }
    }
}
