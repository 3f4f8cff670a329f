// Stand-in for SharePoint's site collection. Each SPSite is a handle; the webs it hands out are the farm's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPContentDatabase
    {
        internal SPContentDatabase(Guid id) { Id = id; }

        public Guid Id { get; private set; }
    }

    public class SPSite : IDisposable
    {
        private Guid id;
        private string serverRelativeUrl;
        private SPWebApplication webApplication;
        private string requestPath;
        private Administration.SPUrlZone zone = Administration.SPUrlZone.Default;

        /// <summary>The zone of the URL the site collection was opened with (its alternate access mapping).</summary>
        public Administration.SPUrlZone Zone { get { return zone; } }
        internal List<SPWeb> Webs;
        internal List<SPChange> ChangeLog;

        private SPSite() { }

        /// <summary>The site collection that holds the URL; FileNotFoundException outside the farm.</summary>
        public SPSite(string requestUrl)
        {
            Uri uri = new Uri(requestUrl);
            SPWebApplication webApp = SPWebApplication.Lookup(uri);
            SPSite found = null;
            if (webApp != null)
                foreach (SPSite site in webApp.SiteCollections)
                    if (IsBelow(uri.AbsolutePath, site.serverRelativeUrl) && (found == null || site.serverRelativeUrl.Length > found.serverRelativeUrl.Length))
                        found = site;
            // "sites/" is a wildcard managed path: below it only its own site collections answer.
            if (found == null || found.serverRelativeUrl == "/" && IsBelow(uri.AbsolutePath, "/sites") && uri.AbsolutePath.Length > 7)
                throw new FileNotFoundException("The site " + requestUrl + " could not be found in the Web application.");
            CopyFrom(found);
            requestPath = uri.AbsolutePath;
            foreach (Administration.SPAlternateUrl alternateUrl in found.webApplication.AlternateUrls)
                if (alternateUrl.Uri.Authority == uri.Authority) zone = alternateUrl.UrlZone;
        }

        public SPSite(Guid id) : this(id, null) { }

        /// <summary>The site collection with that id, opened as the token's user.</summary>
        public SPSite(Guid id, SPUserToken userToken)
        {
            foreach (SPWebApplication webApp in SPWebService.ContentService.WebApplications)
                foreach (SPSite site in webApp.SiteCollections)
                    if (site.id == id)
                    {
                        CopyFrom(site);
                        return;
                    }
            throw new FileNotFoundException("The site with the id " + id + " could not be found.");
        }

        /// <summary>The site collection at the URL, opened as the token's user.</summary>
        public SPSite(string requestUrl, SPUserToken userToken) : this(requestUrl) { }

        private void CopyFrom(SPSite site)
        {
            id = site.id;
            serverRelativeUrl = site.serverRelativeUrl;
            webApplication = site.webApplication;
            Webs = site.Webs;
            ChangeLog = site.ChangeLog;
        }

        internal static bool IsBelow(string path, string folder)
        {
            string trimmed = folder.TrimEnd('/');
            return path.Equals(trimmed, StringComparison.OrdinalIgnoreCase) || path.StartsWith(trimmed + "/", StringComparison.OrdinalIgnoreCase);
        }

        public Guid ID { get { return id; } }
        public string ServerRelativeUrl { get { return serverRelativeUrl; } }
        public string Url { get { return webApplication.Url.TrimEnd('/') + serverRelativeUrl.TrimEnd('/'); } }
        public SPWebApplication WebApplication { get { return webApplication; } }
        public SPWeb RootWeb { get { return Webs[0]; } }
        public SPUser SystemAccount { get { return new SPUser("System Account"); } }

        /// <summary>The content database: one per site collection here, with the site collection's id.</summary>
        public SPContentDatabase ContentDatabase { get { return new SPContentDatabase(id); } }

        /// <summary>The deepest web of this site collection that holds the URL this site was opened with.</summary>
        public SPWeb OpenWeb()
        {
            SPWeb found = RootWeb;
            foreach (SPWeb web in Webs)
                if (requestPath != null && IsBelow(requestPath, web.ServerRelativeUrl) && web.ServerRelativeUrl.Length > found.ServerRelativeUrl.Length)
                    found = web;
            return found;
        }

        /// <summary>The web at the URL (absolute or server-relative): the deepest web holding it unless requireExactUrl.</summary>
        public SPWeb OpenWeb(string strUrl, bool requireExactUrl)
        {
            string path = strUrl.StartsWith("/") ? strUrl : new Uri(strUrl).AbsolutePath;
            SPWeb found = RootWeb;
            foreach (SPWeb web in Webs)
                if (IsBelow(path, web.ServerRelativeUrl) && web.ServerRelativeUrl.Length > found.ServerRelativeUrl.Length)
                    found = web;
            if (requireExactUrl && found.ServerRelativeUrl.TrimEnd('/') != path.TrimEnd('/'))
                throw new FileNotFoundException("There is no web at " + strUrl + ".");
            return found;
        }

        public SPWeb OpenWeb(Guid gWebId)
        {
            SPWeb web = Webs.Find(delegate(SPWeb w) { return w.ID == gWebId; });
            if (web == null)
                throw new FileNotFoundException("The web with the id " + gWebId + " could not be found.");
            return web;
        }

        /// <summary>The web at the URL (server- or site-relative), or the web of the list, view or item at it; null when there is none.</summary>
        public SPWeb OpenWeb(string serverRelativeWebUrl)
        {
            if (!serverRelativeWebUrl.StartsWith("/")) serverRelativeWebUrl = serverRelativeUrl.TrimEnd('/') + "/" + serverRelativeWebUrl;
            foreach (SPWeb web in Webs)
                if (string.Equals(web.ServerRelativeUrl.TrimEnd('/'), serverRelativeWebUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                    return web;
            foreach (SPWeb web in Webs)
                foreach (SPList list in web.Lists)
                    if (IsBelow(serverRelativeWebUrl, list.RootFolder.ServerRelativeUrl))
                        return web;
            return null;
        }

        /// <summary>The changes of the log that the query selects, oldest first, at most FetchLimit.</summary>
        public SPChangeCollection GetChanges(SPChangeQuery query)
        {
            List<SPChange> changes = ChangeLog.FindAll(query.Selects);
            return new SPChangeCollection(changes.GetRange(0, Math.Min(changes.Count, query.FetchLimit)));
        }

        /// <summary>Every web of the site collection.</summary>
        public SPWebCollection AllWebs
        {
            get
            {
                SPWebCollection webs = new SPWebCollection(RootWeb);
                webs.AddRange(Webs);
                return webs;
            }
        }

        /// <summary>The templates in the root web's list template gallery.</summary>
        public SPListTemplateCollection GetCustomListTemplates(SPWeb web)
        {
            SPListTemplateCollection templates = new SPListTemplateCollection();
            SPList gallery = RootWeb.Lists.Find(delegate(SPList list) { return list.RootFolder.Url == "_catalogs/lt"; });
            if (gallery != null)
                foreach (SPListItem item in gallery.Items)
                {
                    SPListTemplate template = new SPListTemplate();
                    template.InternalName = item.Url.Substring(item.Url.LastIndexOf('/') + 1);
                    template.Name = item.Title;
                    template.Description = (string)item["Description"];
                    template.BaseType = (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), (string)item["BaseType"] ?? "GenericList");
                    templates.Add(template);
                }
            return templates;
        }

        /// <summary>The absolute URL of a server-relative one, in the site collection's web application.</summary>
        public string MakeFullUrl(string strUrl)
        {
            return webApplication.Url.TrimEnd('/') + strUrl;
        }

        public void Dispose() { }

        internal static SPSite Load(XElement element, SPWebApplication webApp)
        {
            SPSite site = new SPSite();
            site.id = new Guid((string)element.Attribute("Id"));
            site.serverRelativeUrl = (string)element.Attribute("Url");
            site.webApplication = webApp;
            site.Webs = new List<SPWeb>();
            site.ChangeLog = new List<SPChange>();
            foreach (XElement web in element.Elements("Web"))
                site.Webs.Add(SPWeb.Load(web, site));
            foreach (XElement change in element.Elements("Change"))
                site.ChangeLog.Add(SPChange.Load(change, site.id));
            return site;
        }

        internal XElement Save()
        {
            XElement element = new XElement("Site", new XAttribute("Id", id), new XAttribute("Url", serverRelativeUrl));
            foreach (SPWeb web in Webs)
                element.Add(web.Save());
            foreach (SPChange change in ChangeLog)
                element.Add(change.Save());
            return element;
        }
    }
}
