// Stand-in for MOSS content deployment (namespace Microsoft.SharePoint.Publishing.Administration): the farm's paths,
// each with the source site collection and what it last exported.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Deployment;

namespace Microsoft.SharePoint.Publishing.Administration
{
    public enum ContentDeploymentJobStatus { Unknown, Succeeded, Failed, Cancelled }

    /// <summary>A deployment job of a path; a Quick Deploy job deploys the objects waiting in the source root web's "Quick Deploy Items" list.</summary>
    public class ContentDeploymentJob
    {
        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public bool IsEnabled { get; private set; }
        internal bool IsQuickDeploy;
        internal Guid PathId;
        public DateTime LastRunTime { get; private set; }
        public ContentDeploymentJobStatus LastStatus { get; private set; }
        public string LastStatusMessage { get; private set; }
        public DateTime NextRunTime { get; private set; }
        public ContentDeploymentPath Path { get { return ContentDeploymentPath.GetInstance(PathId); } }

        public static ContentDeploymentJobCollection GetAllQuickDeployJobs()
        {
            ContentDeploymentJobCollection jobs = new ContentDeploymentJobCollection();
            jobs.AddRange(SPFarm.Local.DeploymentJobs.FindAll(delegate(ContentDeploymentJob job) { return job.IsQuickDeploy; }));
            return jobs;
        }

        public static ContentDeploymentJob GetInstance(Guid id)
        {
            return SPFarm.Local.DeploymentJobs.Find(delegate(ContentDeploymentJob job) { return job.Id == id; });
        }

        /// <summary>Puts an object in the Quick Deploy Items list of the web's root web, once for each Quick Deploy job named in
        /// the root web property quickdeployjobs (job ids, comma separated).</summary>
        public static void AddQuickDeployObject(SPWeb web, SPDeploymentObjectType type, string url)
        {
            SPWeb rootWeb = web.Site.RootWeb;
            SPList items = rootWeb.Lists["Quick Deploy Items"];
            foreach (string jobId in (rootWeb.Properties["quickdeployjobs"] ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                SPListItem item = items.Items.Add();
                item["Title"] = jobId.Trim().ToLowerInvariant();
                item["ObjectType"] = type.ToString();
                item["ObjectUrl"] = url;
                item.Update();
            }
        }

        /// <summary>Runs the job now: records the run.</summary>
        public void Run(bool runAsync)
        {
            // In this stub Run only stamps the current time with a Succeeded status and ignores
            // runAsync, unlike SharePoint, whose job exports the path's content from the source
            // and imports it at the destination.
            LastRunTime = DateTime.Now;
            LastStatus = ContentDeploymentJobStatus.Succeeded;
            LastStatusMessage = "The job completed successfully.";
        }

        internal static ContentDeploymentJob Load(XElement element)
        {
            ContentDeploymentJob job = new ContentDeploymentJob();
            job.Id = new Guid((string)element.Attribute("Id"));
            job.Name = (string)element.Attribute("Name");
            job.PathId = new Guid((string)element.Attribute("PathId"));
            job.IsEnabled = (bool?)element.Attribute("IsEnabled") ?? true;
            job.IsQuickDeploy = (bool?)element.Attribute("IsQuickDeploy") ?? false;
            job.LastRunTime = (DateTime?)element.Attribute("LastRunTime") ?? DateTime.MinValue;
            job.LastStatus = (ContentDeploymentJobStatus)Enum.Parse(typeof(ContentDeploymentJobStatus), (string)element.Attribute("LastStatus") ?? "Unknown");
            job.LastStatusMessage = (string)element.Attribute("LastStatusMessage") ?? "";
            job.NextRunTime = (DateTime?)element.Attribute("NextRunTime") ?? DateTime.MinValue;
            return job;
        }

        internal XElement Save()
        {
            return new XElement("ContentDeploymentJob", new XAttribute("Id", Id), new XAttribute("Name", Name), new XAttribute("PathId", PathId),
                new XAttribute("IsEnabled", IsEnabled), new XAttribute("IsQuickDeploy", IsQuickDeploy), new XAttribute("LastRunTime", LastRunTime),
                new XAttribute("LastStatus", LastStatus), new XAttribute("LastStatusMessage", LastStatusMessage), new XAttribute("NextRunTime", NextRunTime));
        }
    }

    public class ContentDeploymentJobCollection : List<ContentDeploymentJob>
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
