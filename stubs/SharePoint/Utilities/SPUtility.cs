// Stand-in for SharePoint's utility class (namespace Microsoft.SharePoint.Utilities, imported by the parts).
namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
    }
}
