/*
 * Holds the title, URL and user text resolved for one change.
 */
using System;

namespace Weltevik.Moss2007.ContentChangesOverviewSolution
    {
    public class RetrievedChangeInfo
        {
        public String objectUrl;
        public String objectTitle;
        public String user;
        }
    }
