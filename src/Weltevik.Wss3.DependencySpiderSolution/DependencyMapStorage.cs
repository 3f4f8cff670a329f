/*
 * Stores one dependency-map record per site collection in the SharePoint configuration store. Each
 * record holds the map text and the timestamps and counts of the latest indexing and spidering
 * runs. The collection looks a record up by the site collection's ID and builds a new one when
 * none is found.
 */
using System;
using System.Web;
using System.Data.SqlClient;

using Weltevik.Wss3.DependencySpiderSolution;

using HtmlAgilityPack;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint;


namespace Weltevik.Wss3.DependencySpiderSolution
{
    public class DependencyMapStorageCollection : SPPersistedChildCollection<DependencyMapStorage>
    {
        public DependencyMapStorageCollection(SPPersistedObject parent)
            : base(parent)
        {
        }

        public DependencyMapStorage GetDependencyMap(SPSite site)
        {

            // GetValue looks the child up by the site collection's ID, which is the same ID the
            // new object is given below.
            DependencyMapStorage d = GetValue<DependencyMapStorage>(site.ID);
            if (d == null)
            {
                // The site ID serves as both the name and the ID of the new object. It is not
                // saved here, so Update must be called on it before its fields persist.
                d = new DependencyMapStorage(site.ID.ToString(), this.Parent, site.ID);
            }
            return d;

        }
    }

    public class DependencyMapStorage : SPPersistedObject
    {

        [Persisted]
        public string dependencymap;

        [Persisted]
        public DateTime IndexingStarted;

        [Persisted]
        public DateTime IndexingCompleted;

        [Persisted]
        public DateTime SpideringStarted;

        [Persisted]
        public DateTime SpideringCompleted;

        [Persisted]
        public long SpideredData = 0;

        [Persisted]
        public long IndexedItemCount = 0;

        [Persisted]
        public long SpideredItemCount = 0;

        public DependencyMapStorage()
            : base()
        {
        }

        public DependencyMapStorage(string name, SPPersistedObject parent, Guid id)
            : base(name, parent, id)
        {
        }
    }

    
}
