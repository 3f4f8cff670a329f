// Stand-in for MOSS Publishing's navigation provider: a node per web of the site collection, children the sub-webs.
using System;
using System.Web;

namespace Microsoft.SharePoint.Publishing.Navigation
{
    public class PortalSiteMapProvider : SiteMapProvider
    {
        /// <summary>
        /// Each read builds a new provider in this stub, unlike SharePoint, which returns the
        /// provider registered under this name in the site map configuration.
        /// </summary>
        public static PortalSiteMapProvider CombinedNavSiteMapProvider
        {
            get { return new PortalSiteMapProvider(); }
        }

        private PortalSiteMapNode Node(SPWeb web)
        {
            return new PortalSiteMapNode(this, web);
        }

        /// <summary>The node of the web at the server-relative URL, in the current request's site collection.</summary>
        public override SiteMapNode FindSiteMapNode(string rawUrl)
        {
            SPWeb web = SPContext.Current.Site.OpenWeb(rawUrl);
            return web == null ? null : Node(web);
        }

        public override SiteMapNodeCollection GetChildNodes(SiteMapNode node)
        {
            SiteMapNodeCollection children = new SiteMapNodeCollection();
            SPWeb parent = SPContext.Current.Site.OpenWeb(((PortalSiteMapNode)node).WebId);
            foreach (SPWeb web in parent.Webs)
                children.Add(Node(web));
            return children;
        }

        public override SiteMapNode GetParentNode(SiteMapNode node)
        {
            SPWeb parent = SPContext.Current.Site.OpenWeb(((PortalSiteMapNode)node).WebId).ParentWeb;
            return parent == null ? null : Node(parent);
        }

        protected override SiteMapNode GetRootNodeCore()
        {
            return Node(SPContext.Current.Site.RootWeb);
        }
    }

    public class PortalSiteMapNode : SiteMapNode
    {
        internal PortalSiteMapNode(PortalSiteMapProvider provider, SPWeb web)
            : base(provider, web.ID.ToString(), web.ServerRelativeUrl, web.Title)
        {
            WebId = web.ID;
        }

        public Guid WebId { get; private set; }
    }
}
