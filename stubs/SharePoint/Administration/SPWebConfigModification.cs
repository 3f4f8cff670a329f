// Stand-in for SharePoint's web.config modification, and the work of applying it to each zone's web.config.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPWebConfigModification
    {
        public enum SPWebConfigModificationType { EnsureChildNode, EnsureAttribute, EnsureSection }

        public SPWebConfigModification() { }

        public SPWebConfigModification(string name, string xpath)
        {
            Name = name;
            Path = xpath;
        }

        public string Name { get; set; }
        public string Path { get; set; }
        public string Owner { get; set; }
        public uint Sequence { get; set; }
        public SPWebConfigModificationType Type { get; set; }
        public string Value { get; set; }

        internal string Key
        {
            get { return Type + "|" + Path + "|" + Name + "|" + Value; }
        }

        internal static SPWebConfigModification Load(XElement element)
        {
            SPWebConfigModification modification = new SPWebConfigModification((string)element.Attribute("Name"), (string)element.Attribute("Path"));
            modification.Owner = (string)element.Attribute("Owner");
            modification.Sequence = (uint)element.Attribute("Sequence");
            modification.Type = (SPWebConfigModificationType)Enum.Parse(typeof(SPWebConfigModificationType), (string)element.Attribute("Type"));
            modification.Value = (string)element.Attribute("Value");
            return modification;
        }

        internal XElement Save(string elementName)
        {
            return new XElement(elementName, new XAttribute("Name", Name), new XAttribute("Path", Path), new XAttribute("Owner", Owner ?? ""),
                new XAttribute("Sequence", Sequence), new XAttribute("Type", Type), new XAttribute("Value", Value ?? ""));
        }

        public const string ApplicationPagesAssembly = "Microsoft.SharePoint.ApplicationPages.Administration.dll";

        // The web.config of a new web application: the SharePoint sections declared, so ASP.NET accepts them.
        const string NewWebConfig = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <sectionGroup name=""SharePoint"">
      <section name=""SafeMode"" type=""System.Configuration.IgnoreSectionHandler, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"" />
      <section name=""SafeControls"" type=""System.Configuration.IgnoreSectionHandler, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"" />
    </sectionGroup>
  </configSections>
  <SharePoint>
    <SafeMode CallStack=""false"">
      <PageParserPaths />
    </SafeMode>
    <SafeControls />
  </SharePoint>
  <system.web>
    <pages enableEventValidation=""false"" validateRequest=""false"" />
    <httpRuntime requestValidationMode=""2.0"" />
  </system.web>
</configuration>";

        /// <summary>Makes a zone's folder as SharePoint makes it for a new web application: web.config, App_Browsers, bin,
        /// and _app_bin with the application pages' assembly, when it is installed beside this one.</summary>
        internal static void Provision(string folder)
        {
            // The web.config written below holds only the two SharePoint sections and a few page
            // settings, far less than the file SharePoint writes for a new web application.
            Directory.CreateDirectory(System.IO.Path.Combine(folder, "App_Browsers"));
            Directory.CreateDirectory(System.IO.Path.Combine(folder, "bin"));
            string pages = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(SPFarm).Assembly.Location), ApplicationPagesAssembly);
            string appBin = System.IO.Path.Combine(folder, "_app_bin");
            Directory.CreateDirectory(appBin);
            if (File.Exists(pages) && !File.Exists(System.IO.Path.Combine(appBin, ApplicationPagesAssembly)))
                File.Copy(pages, System.IO.Path.Combine(appBin, ApplicationPagesAssembly));
            string file = System.IO.Path.Combine(folder, "web.config");
            if (!File.Exists(file))
                File.WriteAllText(file, NewWebConfig);
        }

        /// <summary>Takes out what was applied before and is gone now, then ensures each modification, in the web.config of a folder.</summary>
        internal static void Apply(string folder, IList<SPWebConfigModification> applied, Collection<SPWebConfigModification> modifications)
        {
            string file = System.IO.Path.Combine(folder, "web.config");
            XmlDocument config = new XmlDocument();
            config.PreserveWhitespace = true;
            config.Load(file);
            List<string> current = new List<string>();
            foreach (SPWebConfigModification modification in modifications)
                current.Add(modification.Key);
            foreach (SPWebConfigModification old in applied)
            {
                if (current.Contains(old.Key)) continue;
                XmlNode node = config.SelectSingleNode(old.Path);
                if (node == null) continue;
                if (old.Type == SPWebConfigModificationType.EnsureAttribute)
                    ((XmlElement)node).RemoveAttribute(old.Name);
                else if (old.Type == SPWebConfigModificationType.EnsureChildNode)
                {
                    XmlNode child = node.SelectSingleNode(old.Name);
                    if (child != null) node.RemoveChild(child);
                }
            }
            List<SPWebConfigModification> ordered = new List<SPWebConfigModification>(modifications);
            ordered.Sort(delegate(SPWebConfigModification a, SPWebConfigModification b) { return a.Sequence.CompareTo(b.Sequence); });
            foreach (SPWebConfigModification modification in ordered)
            {
                XmlElement node = Ensure(config, modification.Path);
                if (modification.Type == SPWebConfigModificationType.EnsureAttribute)
                    node.SetAttribute(modification.Name, modification.Value);
                else if (modification.Type == SPWebConfigModificationType.EnsureSection)
                    Ensure(config, modification.Path + "/" + modification.Name);
                else if (node.SelectSingleNode(modification.Name) == null)
                {
                    XmlDocumentFragment fragment = config.CreateDocumentFragment();
                    fragment.InnerXml = modification.Value;
                    node.AppendChild(fragment);
                }
            }
            config.Save(file);
        }

        internal SPWebConfigModification Copy()
        {
            return Load(Save("Applied"));
        }

        // The element at a path of plain element names, made where it is missing.
        static XmlElement Ensure(XmlDocument config, string path)
        {
            XmlNode node = config;
            foreach (string step in path.Split('/'))
            {
                XmlNode child = node.SelectSingleNode(step);
                if (child == null)
                    child = node.AppendChild(config.CreateElement(step));
                node = child;
            }
            return (XmlElement)node;
        }
    }
}
