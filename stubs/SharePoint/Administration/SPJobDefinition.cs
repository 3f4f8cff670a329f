// Stand-in for SharePoint's timer job definitions. The host's `timer` command plays the timer service.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPJobLockType { None, ContentDatabase, Job }

    /// <summary>A server of the farm.</summary>
    public class SPServer : SPPersistedObject
    {
        /// <summary>The server's network address: its name.</summary>
        public string Address { get { return Name; } }
    }

    public class SPServerCollection : List<SPServer>
    {
        public SPServer this[Guid id]
        {
            get { return Find(delegate(SPServer server) { return server.Id == id; }); }
        }
    }

    public class SPJobDefinition : SPPersistedObject
    {
        private SPServer m_Server;

        public SPJobDefinition() { }

        /// <summary>
        /// The lockType argument is ignored in this stub, while SharePoint keeps it as the job's
        /// LockType, which decides whether one server, each server or each content database runs
        /// the job.
        /// </summary>
        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType) : base(name, service) { m_Server = server; }

        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType) : base(name, webApplication) { m_Server = server; }

        /// <summary>The server the job runs on; null for any.</summary>
        public SPServer Server { get { return m_Server; } }

        public string Title { get; set; }
        public SPSchedule Schedule { get; set; }
        /// <summary>Set by the timer service (the host).</summary>
        public DateTime LastRunTime { get; set; }

        public SPWebApplication WebApplication
        {
            get { return Parent as SPWebApplication; }
        }

        /// <summary>What the timer service runs.</summary>
        public virtual void Execute(Guid targetInstanceId) { }

        /// <summary>Saves the job under its parent; a new job is scheduled.</summary>
        public override void Update()
        {
            // The parent is cast to a web application, so a job made under a service throws here;
            // SharePoint's Update saves jobs under either kind of parent in the configuration
            // database.
            SPJobDefinitionCollection jobs = ((SPWebApplication)Parent).JobDefinitions;
            if (!jobs.Contains(this))
                jobs.Add(this);
        }

        public void Delete()
        {
            ((SPWebApplication)Parent).JobDefinitions.Remove(this);
        }

        internal static SPJobDefinition Load(XElement element, SPPersistedObject parent)
        {
            SPJobDefinition job = (SPJobDefinition)Activator.CreateInstance(Type.GetType((string)element.Attribute("Type"), true), true);
            job.Parent = parent;
            job.Id = new Guid((string)element.Attribute("Id"));
            job.Name = (string)element.Attribute("Name");
            job.Title = (string)element.Attribute("Title");
            job.LastRunTime = (DateTime?)element.Attribute("LastRunTime") ?? DateTime.MinValue;
            if (element.Attribute("Server") != null)
                job.m_Server = SPFarm.Local.Servers[new Guid((string)element.Attribute("Server"))];
            if (element.Attribute("Schedule") != null)
                job.Schedule = SPSchedule.FromString((string)element.Attribute("Schedule"));
            job.LoadPersistedFields(element);
            foreach (XElement property in element.Elements("Property"))
                job.Properties[(string)property.Attribute("Name")] = Convert.ChangeType((string)property.Attribute("Value"), Type.GetType((string)property.Attribute("Type")), CultureInfo.InvariantCulture);
            return job;
        }

        internal XElement Save()
        {
            XElement element = new XElement("JobDefinition", new XAttribute("Type", GetType().AssemblyQualifiedName), new XAttribute("Id", Id),
                new XAttribute("Name", Name ?? ""), new XAttribute("Title", Title ?? ""), new XAttribute("LastRunTime", LastRunTime));
            if (Schedule != null)
                element.Add(new XAttribute("Schedule", Schedule.ToString()));
            if (m_Server != null)
                element.Add(new XAttribute("Server", m_Server.Id));
            SavePersistedFields(element);
            foreach (DictionaryEntry property in Properties)
                element.Add(new XElement("Property", new XAttribute("Name", property.Key), new XAttribute("Type", property.Value.GetType().FullName),
                    new XAttribute("Value", Convert.ToString(property.Value, CultureInfo.InvariantCulture))));
            return element;
        }
    }

    /// <summary>A web application's or service's jobs; enumerating works on a copy, so a job may be deleted meanwhile.</summary>
    public class SPJobDefinitionCollection : IEnumerable<SPJobDefinition>
    {
        private readonly List<SPJobDefinition> jobs = new List<SPJobDefinition>();

        public SPJobDefinition this[Guid id]
        {
            get { return jobs.Find(delegate(SPJobDefinition job) { return job.Id == id; }); }
        }

        public SPJobDefinition this[string name]
        {
            get { return jobs.Find(delegate(SPJobDefinition job) { return job.Name == name; }); }
        }

        public int Count { get { return jobs.Count; } }

        internal bool Contains(SPJobDefinition job) { return jobs.Contains(job); }
        internal void Add(SPJobDefinition job) { jobs.Add(job); }
        internal void Remove(SPJobDefinition job) { jobs.Remove(job); }

        public IEnumerator<SPJobDefinition> GetEnumerator()
        {
            return new List<SPJobDefinition>(jobs).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
