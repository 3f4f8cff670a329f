// Stand-in for SharePoint's farm: the whole in-memory content, loaded from and saved to one XML file.
using System;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm : SPPersistedObject
    {
        private static SPFarm local;
        private readonly SPServiceCollection services = new SPServiceCollection();
        private readonly SPServerCollection servers = new SPServerCollection();

        private readonly SPSolutionCollection solutions = new SPSolutionCollection();

        public SPServerCollection Servers { get { return servers; } }
        public SPSolutionCollection Solutions { get { return solutions; } }
        internal readonly Microsoft.SharePoint.Publishing.Administration.ContentDeploymentPathCollection DeploymentPaths = new Microsoft.SharePoint.Publishing.Administration.ContentDeploymentPathCollection();
        internal readonly Microsoft.Office.Server.Search.Administration.CrawlRuleCollection CrawlRules = new Microsoft.Office.Server.Search.Administration.CrawlRuleCollection();
        internal readonly Microsoft.SharePoint.Publishing.Administration.ContentDeploymentJobCollection DeploymentJobs = new Microsoft.SharePoint.Publishing.Administration.ContentDeploymentJobCollection();

        public static SPFarm Local
        {
            get
            {
                // Unlike SharePoint, where SPFarm.Local gives null on a server outside a farm,
                // this stub opens the file named by SHAREPOINT_CONTENT and throws when that
                // variable is unset. Local is whatever farm Open loaded last, so the host's own
                // Open call sets it first.
                if (local == null)
                    Open(Environment.GetEnvironmentVariable("SHAREPOINT_CONTENT")).savesOnUpdate = true;
                return local;
            }
        }

        private bool savesOnUpdate;

        /// <summary>A program that found the farm through SHAREPOINT_CONTENT (not the host, which saves after each request
        /// and command) has each update written to the content file, as SharePoint writes it to its database.</summary>
        internal static void SaveOutsideHost()
        {
            if (local != null && local.savesOnUpdate) local.Save();
        }

        /// <summary>The content file this farm was loaded from.</summary>
        public string ContentFile { get; private set; }

        public SPServiceCollection Services { get { return services; } }

        /// <summary>Loads the farm from a content file (stand-in only; SharePoint has its configuration database).</summary>
        public static SPFarm Open(string contentFile)
        {
            if (string.IsNullOrEmpty(contentFile))
                throw new InvalidOperationException("No farm content file: set SHAREPOINT_CONTENT.");
            SPFarm farm = new SPFarm();
            farm.ContentFile = Path.GetFullPath(contentFile);
            local = farm;
            SPWebService contentService = new SPWebService(farm);
            farm.services.Add(contentService);
            XElement root = XElement.Load(farm.ContentFile);
            foreach (XElement element in root.Elements("Server"))
            {
                SPServer server = new SPServer();
                server.Id = new Guid((string)element.Attribute("Id"));
                server.Name = (string)element.Attribute("Name");
                farm.servers.Add(server);
            }
            foreach (XElement element in root.Elements("ContentDeploymentPath"))
                farm.DeploymentPaths.Add(Microsoft.SharePoint.Publishing.Administration.ContentDeploymentPath.Load(element));
            foreach (XElement element in root.Elements("ContentDeploymentJob"))
                farm.DeploymentJobs.Add(Microsoft.SharePoint.Publishing.Administration.ContentDeploymentJob.Load(element));
            foreach (XElement element in root.Elements("CrawlRule"))
                farm.CrawlRules.Load(element);
            foreach (XElement element in root.Elements("Solution"))
                farm.solutions.Add(SPSolution.Load(element));
            foreach (XElement element in root.Elements("Service"))
            {
                // Each service is created through a constructor that may be nonpublic and is
                // provisioned again on every load here, whereas SharePoint provisions a service
                // when it is installed rather than each time it is read.
                SPService service = (SPService)Activator.CreateInstance(Type.GetType((string)element.Attribute("Type"), true), true);
                service.Provision();
                farm.services.Add(service);
            }
            foreach (XElement element in root.Elements("WebApplication"))
                contentService.WebApplications.Add(SPWebApplication.Load(element, contentService));
            return farm;
        }

        /// <summary>Saves the farm to its content file.</summary>
        public void Save()
        {
            XElement root = new XElement("Farm");
            foreach (SPServer server in servers)
                root.Add(new XElement("Server", new XAttribute("Id", server.Id), new XAttribute("Name", server.Name)));
            foreach (Microsoft.SharePoint.Publishing.Administration.ContentDeploymentPath path in DeploymentPaths)
                root.Add(path.Save());
            foreach (Microsoft.SharePoint.Publishing.Administration.ContentDeploymentJob job in DeploymentJobs)
                root.Add(job.Save());
            foreach (Microsoft.Office.Server.Search.Administration.CrawlRule rule in CrawlRules)
                root.Add(rule.Save());
            foreach (SPSolution solution in solutions)
                root.Add(solution.Save());
            foreach (SPService service in services)
                if (!(service is SPWebService))
                    root.Add(new XElement("Service", new XAttribute("Type", service.GetType().AssemblyQualifiedName), new XAttribute("Name", service.Name ?? "")));
            foreach (SPWebApplication webApp in SPWebService.ContentService.WebApplications)
                root.Add(webApp.Save());
            root.Save(ContentFile);
        }

        internal string ResolvePath(string path)
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(ContentFile), path));
        }
    }
}
