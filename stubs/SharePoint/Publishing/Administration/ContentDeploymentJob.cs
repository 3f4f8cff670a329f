// Stand-in for MOSS content deployment (namespace Microsoft.SharePoint.Publishing.Administration).
namespace Microsoft.SharePoint.Publishing.Administration
{
    public class ContentDeploymentJob
    {
    }
}
