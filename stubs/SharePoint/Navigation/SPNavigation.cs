// Stand-in for SharePoint's navigation namespace, which parts import.
namespace Microsoft.SharePoint.Navigation
{
    public class SPNavigation
    {
    }
}
