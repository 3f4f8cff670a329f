// Stand-in for SharePoint's farm services.
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    public class SPService : SPPersistedObject
    {
        protected SPService() { }
        protected SPService(string name, SPFarm farm) : base(name, farm) { }

        public SPObjectStatus Status { get; private set; }

        /// <summary>Saves the service in the farm.</summary>
        public override void Update()
        {
            if (!Farm.Services.Contains(this))
                Farm.Services.Add(this);
        }

        public void Provision() { Status = SPObjectStatus.Online; }

        public void Delete() { Farm.Services.Remove(this); }
    }

    public class SPServiceCollection : List<SPService>
    {
        public T GetValue<T>() where T : SPService
        {
            foreach (SPService service in this)
                if (service is T) return (T)service;
            return null;
        }

        public T GetValue<T>(string name) where T : SPService
        {
            foreach (SPService service in this)
                if (service is T && service.Name == name) return (T)service;
            return null;
        }
    }

    public class SPWebService : SPService
    {
        private readonly SPWebApplicationCollection webApplications = new SPWebApplicationCollection();

        internal SPWebService(SPFarm farm) : base("", farm) { }

        public static SPWebService ContentService
        {
            get { return SPFarm.Local.Services.GetValue<SPWebService>(); }
        }

        public SPWebApplicationCollection WebApplications { get { return webApplications; } }

        /// <summary>Applies each web application's modifications to the web.config of each of its zones.</summary>
        public void ApplyWebConfigModifications()
        {
            // The stub rewrites each zone's web.config at once in this process, whereas SharePoint
            // queues the work as a timer job run on the farm's servers.
            foreach (SPWebApplication webApp in webApplications)
            {
                foreach (SPIisSettings settings in webApp.IisSettings.Values)
                    SPWebConfigModification.Apply(settings.Path.FullName, webApp.AppliedWebConfigModifications, webApp.WebConfigModifications);
                webApp.AppliedWebConfigModifications.Clear();
                foreach (SPWebConfigModification modification in webApp.WebConfigModifications)
                    webApp.AppliedWebConfigModifications.Add(modification.Copy());
            }
        }
    }
}
