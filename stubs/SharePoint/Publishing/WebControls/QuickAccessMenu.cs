// Stand-in for MOSS Publishing's page editing menu: it shows the quick access actions named in the
// site's "Editing Menu/CustomQuickAccess.xml" and the custom files that it lists.
using System;
using System.Text;
using System.Web.UI;
using System.Xml;
using Microsoft.SharePoint.Publishing.WebControls.EditingMenuActions;

namespace Microsoft.SharePoint.Publishing.WebControls
{
    public class QuickAccessMenu : Control
    {
        const string Folder = "_catalogs/masterpage/Editing Menu/";

        /// <summary>
        /// This stub reads only the site's custom Editing Menu files, unlike SharePoint, whose menu
        /// also carries its built-in quick access actions from its own configuration.
        /// </summary>
        protected override void CreateChildControls()
        {
            SPWeb web = SPContext.Current.Site.RootWeb;
            XmlDocument custom = Load(web, "CustomQuickAccess");
            if (custom == null) return;
            foreach (XmlElement customfile in custom.SelectNodes("/Console/customfile"))
            {
                XmlDocument actions = Load(web, customfile.GetAttribute("FileName"));
                if (actions == null) continue;
                foreach (XmlElement node in actions.SelectNodes("/Console/structure//ConsoleNode[@Action]"))
                {
                    string[] action = node.GetAttribute("Action").Split(':');
                    XmlElement reference = (XmlElement)actions.SelectSingleNode("/Console/references/reference[@TagPrefix='" + action[0] + "']");
                    ConsoleAction control = (ConsoleAction)Activator.CreateInstance(Type.GetType(reference.GetAttribute("namespace") + "." + action[1] + ", " + reference.GetAttribute("assembly"), true));
                    control.ID = node.GetAttribute("ID");
                    control.DisplayText = node.GetAttribute("DisplayText");
                    Controls.Add(control);
                }
            }
        }

        static XmlDocument Load(SPWeb web, string name)
        {
            SPFile file = web.GetFile(Folder + name + ".xml");
            if (!file.Exists) return null;
            XmlDocument document = new XmlDocument();
            document.LoadXml(Encoding.UTF8.GetString(file.OpenBinary()).TrimStart('\uFEFF'));
            return document;
        }
    }
}
