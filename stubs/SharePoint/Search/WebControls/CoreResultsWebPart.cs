// Stand-in for MOSS search's core results web part: an XSLT web part over the search results.
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.Office.Server.Search.WebControls
{
    public class CoreResultsWebPart : DataFormWebPart
    {
        protected override string GetXmlData()
        {
            return "<All_Results/>";
        }
    }
}
