// Stand-in for SharePoint's web application: its URL and the IIS folder of each zone.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPUrlZone { Default, Intranet, Internet, Custom, Extranet }

    public class SPIisSettings
    {
        internal string RawPath;
        public DirectoryInfo Path { get; internal set; }
    }

    /// <summary>An alternate access mapping: a URL that reaches the web application in a zone.</summary>
    public class SPAlternateUrl
    {
        internal SPAlternateUrl(string url, SPUrlZone zone) { Uri = new Uri(url); UrlZone = zone; }

        public Uri Uri { get; private set; }
        public string IncomingUrl { get { return Uri.ToString().TrimEnd('/'); } }
        public SPUrlZone UrlZone { get; private set; }
    }

    public class SPWebApplication : SPPersistedObject
    {
        private readonly List<SPAlternateUrl> alternateUrls = new List<SPAlternateUrl>();

        /// <summary>The Default zone's URL first, then the others.</summary>
        public List<SPAlternateUrl> AlternateUrls { get { return alternateUrls; } }

        private readonly Dictionary<SPUrlZone, SPIisSettings> iisSettings = new Dictionary<SPUrlZone, SPIisSettings>();
        private readonly Collection<SPWebConfigModification> webConfigModifications = new Collection<SPWebConfigModification>();
        internal readonly List<SPWebConfigModification> AppliedWebConfigModifications = new List<SPWebConfigModification>();
        internal readonly List<SPSite> SiteCollections = new List<SPSite>();
        private readonly SPJobDefinitionCollection jobDefinitions = new SPJobDefinitionCollection();

        public SPJobDefinitionCollection JobDefinitions { get { return jobDefinitions; } }

        public Dictionary<SPUrlZone, SPIisSettings> IisSettings { get { return iisSettings; } }

        public Collection<SPWebConfigModification> WebConfigModifications { get { return webConfigModifications; } }
        /// <summary>
        /// Each read copies SiteCollections into a new list, so adding to or removing from what it
        /// returns leaves the web application unchanged; SharePoint's collection is live and
        /// creates or deletes sites.
        /// </summary>
        public SPSiteCollection Sites { get { return new SPSiteCollection(SiteCollections); } }
        private readonly SPFormDigestSettings formDigestSettings = new SPFormDigestSettings();
        public SPFormDigestSettings FormDigestSettings { get { return formDigestSettings; } }

        /// <summary>The URL of the Default zone.</summary>
        public string Url { get; private set; }

        public SPWebService WebService { get { return (SPWebService)Parent; } }

        public static SPWebApplication Lookup(Uri requestUri)
        {
            foreach (SPWebApplication webApp in SPWebService.ContentService.WebApplications)
                foreach (SPAlternateUrl alternateUrl in webApp.alternateUrls)
                    if (Uri.Compare(alternateUrl.Uri, requestUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
                        return webApp;
            return null;
        }

        internal static SPWebApplication Load(XElement element, SPWebService service)
        {
            SPWebApplication webApp = new SPWebApplication();
            webApp.Parent = service;
            webApp.Id = new Guid((string)element.Attribute("Id"));
            webApp.Name = (string)element.Attribute("Name");
            webApp.Url = (string)element.Attribute("Url");
            webApp.alternateUrls.Add(new SPAlternateUrl(webApp.Url, SPUrlZone.Default));
            foreach (XElement alternateUrl in element.Elements("AlternateUrl"))
                webApp.alternateUrls.Add(new SPAlternateUrl((string)alternateUrl.Attribute("Url"), (SPUrlZone)Enum.Parse(typeof(SPUrlZone), (string)alternateUrl.Attribute("Zone"))));
            foreach (XElement zone in element.Elements("IisSettings"))
            {
                SPIisSettings settings = new SPIisSettings();
                settings.RawPath = (string)zone.Attribute("Path");
                settings.Path = new DirectoryInfo(SPFarm.Local.ResolvePath(settings.RawPath));
                SPWebConfigModification.Provision(settings.Path.FullName);
                webApp.iisSettings[(SPUrlZone)Enum.Parse(typeof(SPUrlZone), (string)zone.Attribute("Zone"))] = settings;
            }
            foreach (XElement modification in element.Elements("WebConfigModification"))
                webApp.webConfigModifications.Add(SPWebConfigModification.Load(modification));
            foreach (XElement modification in element.Elements("Applied"))
                webApp.AppliedWebConfigModifications.Add(SPWebConfigModification.Load(modification));
            foreach (XElement site in element.Elements("Site"))
                webApp.SiteCollections.Add(SPSite.Load(site, webApp));
            foreach (XElement job in element.Elements("JobDefinition"))
                webApp.jobDefinitions.Add(SPJobDefinition.Load(job, webApp));
            foreach (XElement child in element.Elements("PersistedObject"))
                webApp.Children.Add(LoadChild(child, webApp));
            return webApp;
        }

        internal XElement Save()
        {
            XElement element = new XElement("WebApplication",
                new XAttribute("Id", Id), new XAttribute("Name", Name ?? ""), new XAttribute("Url", Url));
            foreach (SPAlternateUrl alternateUrl in alternateUrls.GetRange(1, alternateUrls.Count - 1))
                element.Add(new XElement("AlternateUrl", new XAttribute("Url", alternateUrl.Uri), new XAttribute("Zone", alternateUrl.UrlZone)));
            foreach (KeyValuePair<SPUrlZone, SPIisSettings> zone in iisSettings)
                element.Add(new XElement("IisSettings", new XAttribute("Zone", zone.Key), new XAttribute("Path", zone.Value.RawPath)));
            foreach (SPWebConfigModification modification in webConfigModifications)
                element.Add(modification.Save("WebConfigModification"));
            foreach (SPWebConfigModification modification in AppliedWebConfigModifications)
                element.Add(modification.Save("Applied"));
            foreach (SPSite site in SiteCollections)
                element.Add(site.Save());
            foreach (SPJobDefinition job in jobDefinitions)
                element.Add(job.Save());
            foreach (SPPersistedObject child in Children)
                element.Add(child.SaveChild());
            return element;
        }
    }

    /// <summary>Whether pages check the form digest; the stand-in's pages do not.</summary>
    public class SPFormDigestSettings
    {
        private bool enabled = true;
        public bool Enabled { get { return enabled; } set { enabled = value; } }
    }

    public class SPSiteCollection : List<SPSite>
    {
        internal SPSiteCollection(List<SPSite> sites) : base(sites) { }
    }

    public class SPWebApplicationCollection : List<SPWebApplication>
    {
        public SPWebApplication this[Guid id]
        {
            get { return Find(delegate(SPWebApplication w) { return w.Id == id; }); }
        }
    }
}
