/*
 * Declares the kinds of links a dependency can have and the delegate signatures through which
 * indexing code decides which URLs to index and adds resources and dependencies to a
 * DependencyMap.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Weltevik.Wss3.DependencySpiderSolution
{
    /// <summary>Kind of links in dependency map</summary>
    public enum LinkType { Icon, Css, Hyperlink, Script, Image }

    public delegate bool AllowIndexingDelegate(string url);
    /// <summary>
    /// Named add-or-get: it returns the row for a URL, which may already be in the map.
    /// </summary>
    public delegate DependencyMap.ResourceRow AddOrGetResourceDelegate(DependencyMap dependencymap, string url);
    public delegate DependencyMap.DependencyRow AddDependencyDelegate(DependencyMap dependencymap, DependencyMap.ResourceRow source, DependencyMap.ResourceRow link, LinkType linktype, string linktext);
}
