// Stand-in for MOSS search queries (namespace Microsoft.Office.Server.Search.Query), which parts import.
namespace Microsoft.Office.Server.Search.Query
{
    public class KeywordQuery
    {
    }
}
