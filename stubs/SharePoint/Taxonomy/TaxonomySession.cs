// Stand-in for SharePoint 2010's taxonomy namespace, which a part imports without using a type of it.
namespace Microsoft.SharePoint.Taxonomy
{
    /// <summary>
    /// Empty here; SharePoint's session opens the term stores.
    /// </summary>
    public class TaxonomySession
    {
    }
}
