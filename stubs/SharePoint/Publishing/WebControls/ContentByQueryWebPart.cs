// Stand-in for MOSS Publishing's Content Query Web Part: an XSLT web part over a query's rows.
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint.Publishing.WebControls
{
    public class ContentByQueryWebPart : DataFormWebPart
    {
        public virtual string CommonViewFields { get; set; }
        public virtual string QueryOverride { get; set; }
        public virtual string HeaderXslLink { get; set; }
        public virtual string ItemXslLink { get; set; }
        public virtual string MainXslLink { get; set; }
    }
}
