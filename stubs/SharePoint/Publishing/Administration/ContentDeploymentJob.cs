// Stand-in for MOSS content deployment (namespace Microsoft.SharePoint.Publishing.Administration): the farm's paths,
// each with the source site collection and what it last exported.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Deployment;

namespace Microsoft.SharePoint.Publishing.Administration
{
    public class ContentDeploymentJob
    {
    }

    public class ContentDeploymentPath
    {
        private readonly Dictionary<Guid, DeploymentStatus> status = new Dictionary<Guid, DeploymentStatus>();

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public Uri SourceServerUri { get; private set; }
        public string SourceSiteCollection { get; private set; }
        public Dictionary<Guid, DeploymentStatus> DeploymentStatusDictionary { get { return status; } }

        public static ContentDeploymentPathCollection GetAllPaths()
        {
            return SPFarm.Local.DeploymentPaths;
        }

        public static ContentDeploymentPath GetInstance(Guid id)
        {
            return SPFarm.Local.DeploymentPaths.Find(delegate(ContentDeploymentPath path) { return path.Id == id; });
        }

        internal static ContentDeploymentPath Load(XElement element)
        {
            ContentDeploymentPath path = new ContentDeploymentPath();
            path.Id = new Guid((string)element.Attribute("Id"));
            path.Name = (string)element.Attribute("Name");
            path.SourceServerUri = new Uri((string)element.Attribute("SourceServerUri"));
            path.SourceSiteCollection = (string)element.Attribute("SourceSiteCollection");
            foreach (XElement status in element.Elements("DeploymentStatus"))
            {
                DeploymentStatus s = new DeploymentStatus();
                s.ObjectType = (SPDeploymentObjectType)Enum.Parse(typeof(SPDeploymentObjectType), (string)status.Attribute("ObjectType"));
                s.Id = new Guid((string)status.Attribute("Id"));
                s.LastExportChangeToken = (string)status.Attribute("LastExportChangeToken");
                path.status[s.Id] = s;
            }
            return path;
        }

        internal XElement Save()
        {
            XElement element = new XElement("ContentDeploymentPath", new XAttribute("Id", Id), new XAttribute("Name", Name),
                new XAttribute("SourceServerUri", SourceServerUri), new XAttribute("SourceSiteCollection", SourceSiteCollection));
            foreach (DeploymentStatus s in status.Values)
                element.Add(new XElement("DeploymentStatus", new XAttribute("ObjectType", s.ObjectType), new XAttribute("Id", s.Id),
                    new XAttribute("LastExportChangeToken", s.LastExportChangeToken)));
            return element;
        }
    }

    public class ContentDeploymentPathCollection : List<ContentDeploymentPath>
    {
    }
}
