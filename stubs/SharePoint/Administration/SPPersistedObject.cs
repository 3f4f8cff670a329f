// Stand-in for SharePoint's SPPersistedObject: a named object of the in-memory farm.
using System;
using System.Collections;

namespace Microsoft.SharePoint.Administration
{
    public class SPPersistedObject
    {
        private Hashtable properties = new Hashtable();

        protected SPPersistedObject() { }

        protected SPPersistedObject(string name, SPPersistedObject parent)
        {
            Name = name;
            Parent = parent;
            Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public SPPersistedObject Parent { get; internal set; }
        public Hashtable Properties { get { return properties; } }

        public SPFarm Farm
        {
            get { return SPFarm.Local; }
        }

        public virtual void Update() { }
    }
}
