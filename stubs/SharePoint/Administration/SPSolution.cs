// Stand-in for the farm's solution store: each solution package (.wsp) by name, with its bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPSolution : SPPersistedObject
    {
        internal byte[] Content;

        /// <summary>When the package was added or last upgraded.</summary>
        public DateTime LastOperationEndTime { get; private set; }

        internal SPSolution(string name, byte[] content) : base(name, null)
        {
            Content = content;
            LastOperationEndTime = DateTime.Now;
        }

        public void Upgrade(string filename)
        {
            Content = File.ReadAllBytes(filename);
            LastOperationEndTime = DateTime.Now;
        }

        internal static SPSolution Load(XElement element)
        {
            SPSolution solution = new SPSolution((string)element.Attribute("Name"), Convert.FromBase64String(element.Value));
            solution.Id = new Guid((string)element.Attribute("Id"));
            solution.LastOperationEndTime = (DateTime)element.Attribute("LastOperationEndTime");
            return solution;
        }

        internal XElement Save()
        {
            return new XElement("Solution", new XAttribute("Id", Id), new XAttribute("Name", Name),
                new XAttribute("LastOperationEndTime", LastOperationEndTime), Convert.ToBase64String(Content));
        }
    }

    public class SPSolutionCollection : List<SPSolution>
    {
        public SPSolution this[string name]
        {
            get { return Find(delegate(SPSolution s) { return string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase); }); }
        }

        /// <summary>
        /// No check for an existing solution of the same name is made here; SharePoint's Add throws
        /// when the name is already in the store.
        /// </summary>
        public SPSolution Add(string solutionFilePath)
        {
            SPSolution solution = new SPSolution(Path.GetFileName(solutionFilePath), File.ReadAllBytes(solutionFilePath));
            Add(solution);
            return solution;
        }
    }
}
