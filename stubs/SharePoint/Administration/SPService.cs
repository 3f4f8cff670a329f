// Stand-in for SharePoint's farm services.
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    public class SPService : SPPersistedObject
    {
        protected SPService() { }
        protected SPService(string name, SPFarm farm) : base(name, farm) { }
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
    }
}
