// Stand-in for SharePoint's web part connection interfaces (namespace Microsoft.SharePoint.WebPartPages.Communication), which a part imports.
namespace Microsoft.SharePoint.WebPartPages.Communication
{
    public interface ICellProvider
    {
    }
}
