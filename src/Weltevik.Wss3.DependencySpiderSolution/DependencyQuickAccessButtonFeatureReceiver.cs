/*
 * On activation, uploads an embedded XML resource into the root web's Editing Menu folder, then
 * adds a customfile entry naming it to CustomQuickAccess.xml in the same folder. Deactivation
 * reverses both steps: it removes that entry and then deletes the uploaded file if it exists. Both
 * methods edit CustomQuickAccess.xml the same way: load it into an XmlDocument, change it, write
 * it to memory, then check out, save, check in and try to publish. The three string fields are
 * shared, so the entry and file removed on deactivation are the ones added on activation.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using Microsoft.SharePoint;

namespace Weltevik.Wss3.DependencySpiderSolution
{
    class DependencyQuickAccessButtonFeatureReceiver : SPFeatureReceiver
    {
        private string EDITINGMENUFOLDER = "/_catalogs/masterpage/Editing Menu/";
        private string MANIFESTNAME_XML = "Weltevik.Wss3.DependencySpiderSolution.FeatureCode.DependenciesQuickAccessButton.xml";
        private string CUSTOMFILENAME = "DependenciesQuickAccessButton";

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPSite site = properties.Feature.Parent as SPSite;
            // The parent is only an SPSite for a site-collection scoped feature; for any other
            // parent activation does nothing.
            if (site == null)
                return;

            // Upload file
            SPFolder editingmenufolder = site.RootWeb.GetFolder(EDITINGMENUFOLDER);

            // GetManifestResourceStream returns null when no resource of that exact manifest name
            // is embedded in this assembly.
            Stream stream_xml = GetType().Assembly.GetManifestResourceStream(MANIFESTNAME_XML);
            // The file is stored as "DependenciesQuickAccessButton.xml", and the true flag
            // overwrites an existing file of that name, so a second activation replaces the
            // earlier upload.
            SPFile file_xml = editingmenufolder.Files.Add(string.Format("{0}.xml", CUSTOMFILENAME), stream_xml, true);
            file_xml.CheckIn("Added by DependencySpiderSolution");
            // Any exception from Publish is discarded, so activation goes on with the file left
            // checked in.
            try
            {
                file_xml.Publish("Added by DependencySpiderSolution");
            }
            catch
            {
            }

            // Insert link to file
            SPFile customquickaccess = site.RootWeb.GetFile(string.Format("{0}CustomQuickAccess.xml", EDITINGMENUFOLDER));
            // The stream is closed before the file is checked out and overwritten further down.
            Stream stream = customquickaccess.OpenBinaryStream();
            XmlDocument doc_customquickaccess = new XmlDocument();
            doc_customquickaccess.Load(stream);
            stream.Close();

            // If the document has no Console element, one is created so the customfile entry has a
            // parent.
            XmlNode console = doc_customquickaccess["Console"];
            if (console == null)
            {
                console = doc_customquickaccess.AppendChild(doc_customquickaccess.CreateElement("Console"));
            }
            if (console != null)
            {
                // Looking up the entry by FileName keeps activation repeatable: a second run finds
                // the existing entry and adds no duplicate.
                XmlNode file_customquickaccess_exists = console.SelectSingleNode(string.Format("/Console/customfile[@FileName='{0}']", CUSTOMFILENAME));
                if (file_customquickaccess_exists == null)
                {
                    // Builds customfile with FileName set to the base name without ".xml",
                    // matching the uploaded file's name.
                    file_customquickaccess_exists = console.AppendChild(doc_customquickaccess.CreateElement("customfile"));
                    XmlAttribute file_customquickaccess_exists_fileName_attribute = file_customquickaccess_exists.Attributes.Append(doc_customquickaccess.CreateAttribute("FileName"));
                    file_customquickaccess_exists_fileName_attribute.Value = CUSTOMFILENAME;
                }
            }

            // Flush pushes the writer's buffered text into the MemoryStream, and resetting
            // Position lets SaveBinary read from the start.
            stream = new MemoryStream();
            var writer = new StreamWriter(stream, Encoding.ASCII);
            doc_customquickaccess.Save(writer);
            writer.Flush();
            stream.Position = 0;

            // The file is saved between CheckOut and CheckIn, and publishing is attempted with
            // errors ignored, as for the uploaded file.
            customquickaccess.CheckOut();
            customquickaccess.SaveBinary(stream);
            customquickaccess.CheckIn("Added DependencyQuickAccessButton");
            try
            {
                customquickaccess.Publish("Added DependencyQuickAccessButton");
            }
            catch
            {
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // The parent is cast directly here, so this assumes a site-collection scoped feature.
            SPSite site = (SPSite)properties.Feature.Parent;

            // Remove link to file
            SPFile customquickaccess = site.RootWeb.GetFile(string.Format("{0}CustomQuickAccess.xml", EDITINGMENUFOLDER));
            Stream stream = customquickaccess.OpenBinaryStream();
            XmlDocument doc_customquickaccess = new XmlDocument();
            doc_customquickaccess.Load(stream);
            stream.Close();

            // Uses the same path as activation; if no entry matches, the document is still written
            // back unchanged.
            XmlNode file_customquickaccess_exists = doc_customquickaccess.SelectSingleNode(string.Format("/Console/customfile[@FileName='{0}']", CUSTOMFILENAME));
            if (file_customquickaccess_exists != null)
            {
                // The entry is removed through its parent, the Console element.
                file_customquickaccess_exists.ParentNode.RemoveChild(file_customquickaccess_exists);
            }

            stream = new MemoryStream();
            var writer = new StreamWriter(stream, Encoding.ASCII);
            doc_customquickaccess.Save(writer);
            writer.Flush();
            stream.Position = 0;

            // Same check-out, save, check-in and publish sequence as in FeatureActivated.
            customquickaccess.CheckOut();
            customquickaccess.SaveBinary(stream);
            customquickaccess.CheckIn("Removed DependencyQuickAccessButton");
            try
            {
                customquickaccess.Publish("Removed DependencyQuickAccessButton");
            }
            catch
            {
            }

            // Remove uploaded file

            SPFile file_xml = site.RootWeb.GetFile(string.Format("{0}{1}.xml", EDITINGMENUFOLDER, CUSTOMFILENAME));
            // GetFile also returns an object for a path with no file behind it, so Exists decides
            // whether anything is deleted.
            if (file_xml != null && file_xml.Exists)
            {
                file_xml.Delete();
            }
        }

        /// <summary>
        /// Install and uninstall do nothing; all work happens on activation and deactivation.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties) { }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
    }
}
