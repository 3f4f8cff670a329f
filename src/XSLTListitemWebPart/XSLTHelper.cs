/*
 * Runs an XSLT stylesheet over SharePoint list items. Transform compiles the stylesheet text,
 * builds an XML document with one element per item and one attribute per field holding the field's
 * HTML rendering, then writes the result to the given writer with the supplied parameters.
 */
using System;
using System.Web;
using Microsoft.SharePoint;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Xsl;
using System.IO;
using System.Diagnostics;

namespace XSLTListitemWebPart
{
    // Helper for doing an XSLT transformation
    public class XSLTHelper
    {
        /// <summary>
        /// Do an XSL transform on a list with ListItems.
        /// </summary>
        public static void Transform(string Xslt, List<SPListItem> listitems, XsltArgumentList argumentlist, TextWriter output)
        {
            XslCompiledTransform xt = new XslCompiledTransform();
            // The reader has no resolver, so external resources are not resolved. It is closed
            // even when Load throws, and compile errors propagate to the caller.
            XmlTextReader xr = new XmlTextReader(new StringReader(Xslt));
            xr.XmlResolver = null;
            try
            {
                xt.Load(xr);
            }
            finally
            {
                xr.Close();
            }

            XmlDocument doc = new XmlDocument();
            // An empty list produces a single <nolistitems/> root, so the stylesheet can tell the
            // two cases apart. Two items give <listitems><listitem .../><listitem
            // .../></listitems>.
            if (listitems.Count > 0)
            {
                XmlElement element_listitems = doc.CreateElement(NODENAME_LISTITEMS);
                doc.AppendChild(element_listitems);
                foreach (SPListItem listitem in listitems)
                {
                    XmlElement element_listitem = doc.CreateElement(NODENAME_LISTITEM);
                    element_listitems.AppendChild(element_listitem);

                    foreach (SPField field in listitem.Fields)
                    {
                        try
                        {
                            // Each attribute is named after the field's internal name and holds
                            // GetFieldValueAsHtml output; a null value leaves it empty. If
                            // creating the attribute or reading the value throws, that attribute
                            // is left out, the failure is traced, and the remaining fields
                            // continue.
                            XmlAttribute xmlattribute = doc.CreateAttribute(field.InternalName);
                            object fieldValue = listitem[field.Id];
                            if (fieldValue != null)
                            {
                                string fieldAsHtml = field.GetFieldValueAsHtml(fieldValue);

                                xmlattribute.InnerText = fieldAsHtml;
                            }
                            // XmlAttributeCollection.Append replaces an attribute of the same name
                            // that is already present.
                            element_listitem.Attributes.Append(xmlattribute);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(String.Format("Failed to retrieve the field '{0}' from listitem '{1}'.\r\n{2}", field.StaticName, listitem.Url, ex.ToString()));
                        }
                    }
                }
            }
            else
            {
                XmlElement element_nolistitems = doc.CreateElement(NODENAME_NOLISTITEMS);
                doc.AppendChild(element_nolistitems);
            }
            xt.Transform(doc, argumentlist, output);
        }

        private const string NODENAME_LISTITEMS = "listitems";
        private const string NODENAME_LISTITEM = "listitem";
        private const string NODENAME_NOLISTITEMS = "nolistitems";

    }
}
