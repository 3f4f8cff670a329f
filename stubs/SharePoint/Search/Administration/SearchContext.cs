// Stand-in for MOSS search administration (namespace Microsoft.Office.Server.Search.Administration).
namespace Microsoft.Office.Server.Search.Administration
{
    public class SearchContext
    {
    }
}
