// Stand-in for SharePoint's content deployment types (namespace Microsoft.SharePoint.Deployment).
using System;

namespace Microsoft.SharePoint.Deployment
{
    public enum SPDeploymentObjectType { Invalid, Site, Web, List, ListItem, File, Folder }

    /// <summary>What a deployment path last exported of an object: its change token.</summary>
    public class DeploymentStatus
    {
        public SPDeploymentObjectType ObjectType { get; internal set; }
        public Guid Id { get; internal set; }
        public string LastExportChangeToken { get; internal set; }
    }
}
