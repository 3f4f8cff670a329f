// Stand-in for SharePoint 2010's diagnostics (ULS) service base: a farm service whose traces and events are written,
// a line each, to the farm's log file (LOGS/uls.log beside the content file), as SharePoint writes its ULS logs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum TraceSeverity { None = 0, Unexpected = 10, Monitorable = 15, High = 20, Medium = 50, Verbose = 100, VerboseEx = 200 }
    public enum EventSeverity { None = 0, ErrorCritical = 1, Error = 10, Warning = 50, Information = 80, Verbose = 100 }
    public enum SPObjectStatus { Online, Disabled, Offline, Unprovisioning, Provisioning, Upgrading }

    public class SPDiagnosticsCategory
    {
        /// <summary>
        /// Only the name is kept here. SharePoint's category also keeps its localized name, default
        /// trace and event severities and its other arguments, which this stub ignores.
        /// </summary>
        public SPDiagnosticsCategory(string name, string localizedName, TraceSeverity traceDefault, EventSeverity eventDefault,
            uint messageId, uint categoryId, bool hidden, bool enabled)
        {
            Name = name;
        }

        public string Name { get; private set; }
        internal SPDiagnosticsArea Area;
    }

    public class SPDiagnosticsArea
    {
        public SPDiagnosticsArea(string name, uint messageId, uint areaId, bool hidden, IEnumerable<SPDiagnosticsCategory> categories)
        {
            Name = name;
            Categories = new SPDiagnosticsCategoryCollection(categories);
            foreach (SPDiagnosticsCategory category in Categories)
                category.Area = this;
        }

        public string Name { get; private set; }
        public SPDiagnosticsCategoryCollection Categories { get; private set; }
    }

    public class SPDiagnosticsCategoryCollection : List<SPDiagnosticsCategory>
    {
        internal SPDiagnosticsCategoryCollection(IEnumerable<SPDiagnosticsCategory> categories) : base(categories) { }

        public SPDiagnosticsCategory this[string name] { get { return Find(delegate(SPDiagnosticsCategory c) { return c.Name == name; }); } }
    }

    public class SPDiagnosticsAreaCollection : List<SPDiagnosticsArea>
    {
        internal SPDiagnosticsAreaCollection(IEnumerable<SPDiagnosticsArea> areas) : base(areas) { }

        public SPDiagnosticsArea this[string name] { get { return Find(delegate(SPDiagnosticsArea a) { return a.Name == name; }); } }
    }

    public abstract class SPDiagnosticsServiceBase : SPService
    {
        protected SPDiagnosticsServiceBase() { }

        protected SPDiagnosticsServiceBase(string name, SPFarm farm) : base(name, farm) { }

        public SPDiagnosticsAreaCollection Areas { get { return new SPDiagnosticsAreaCollection(ProvideAreas()); } }

        protected abstract IEnumerable<SPDiagnosticsArea> ProvideAreas();

        /// <summary>
        /// The id argument is ignored in this stub; the message is formatted with string.Format and
        /// appended to the log file.
        /// </summary>
        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            Write("Trace", category, severity.ToString(), string.Format(output, data));
        }

        public void WriteEvent(ushort id, SPDiagnosticsCategory category, EventSeverity severity, string output, params object[] data)
        {
            Write("Event", category, severity.ToString(), string.Format(output, data));
        }

        private static void Write(string kind, SPDiagnosticsCategory category, string severity, string message)
        {
            string logs = Path.Combine(Path.GetDirectoryName(SPFarm.Local.ContentFile), "LOGS");
            Directory.CreateDirectory(logs);
            File.AppendAllText(Path.Combine(logs, "uls.log"), string.Join("\t", DateTime.Now.ToString("s", CultureInfo.InvariantCulture),
                category.Area.Name, category.Name, kind, severity, message.Replace("\r", " ").Replace("\n", " ")) + Environment.NewLine);
        }
    }
}
