// Stand-in for SharePoint's workflow namespace, which a part imports without using a type of it.
namespace Microsoft.SharePoint.Workflow
{
    /// <summary>
    /// Empty here, unlike SharePoint's association class.
    /// </summary>
    public class SPWorkflowAssociation
    {
    }
}
