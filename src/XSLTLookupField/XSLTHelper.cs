/*
 * Renders SharePoint list items through an XSLT stylesheet. Transform compiles the stylesheet text
 * and builds an in-memory XML document with one listitem element per item. Each element carries an
 * attribute for every field that could be read. The transformation of that document is written to
 * the caller's writer. The three constants fix the element names a stylesheet must match; with no
 * items the document holds only an empty nolistitems root, so a stylesheet can show an empty
 * state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using Microsoft.SharePoint;

namespace XSLTLookupField
{
    public class XSLTHelper
    {
        private const string NODENAME_LISTITEMS = "listitems";
        private const string NODENAME_LISTITEM = "listitem";
        private const string NODENAME_NOLISTITEMS = "nolistitems";

        #region Transform
        public static void Transform(string Xslt, 
                                        List<SPListItem> listitems, 
                                        XsltArgumentList argumentlist, 
                                        TextWriter output)
        {
            // Load in the XslTransform.
            XslCompiledTransform t = new XslCompiledTransform();
            XmlTextReader xsltReader = new XmlTextReader(new StringReader(Xslt));
            // With no resolver set, the reader does not fetch external entities or DTDs that the
            // stylesheet text refers to.
            xsltReader.XmlResolver = null;
            try
            {
                t.Load(xsltReader);
            }
            finally
            {
                // Closing in finally releases the reader even when Load throws on an invalid
                // stylesheet; that exception still reaches the caller.
                xsltReader.Close();
            }
            // Build the XmlDocument for the transformation
            XmlDocument document = new XmlDocument();
            // Example: two items give <listitems><listitem .../><listitem .../></listitems>, while
            // an empty list gives <nolistitems/>.
            if (listitems.Count > 0)
            {
                XmlElement listitemsElement = document.CreateElement(NODENAME_LISTITEMS);
                document.AppendChild(listitemsElement);

                foreach (SPListItem item in listitems)
                {
                    XmlElement listitemElement = document.CreateElement(NODENAME_LISTITEM);
                    listitemsElement.AppendChild(listitemElement);
                    foreach (SPField field in item.Fields)
                    {
                        // Any failure in naming, reading or formatting one field only leaves that
                        // attribute out of the element.
                        try
                        {
                            XmlAttribute fieldElement = document.CreateAttribute(field.InternalName);
                            object oFieldValue = item[field.Id];
                            // A null value still appends the attribute with empty text, so the
                            // stylesheet sees the field as present but blank.
                            if (oFieldValue != null)
                            {
                                // The field's HTML rendering is stored rather than the raw value,
                                // so the stylesheet receives display text.
                                string value = field.GetFieldValueAsHtml(oFieldValue);
                                fieldElement.InnerText = value;
                            }
                            listitemElement.Attributes.Append(fieldElement);
                        }
                        catch (Exception ex)
                        {
                            // A failing field is only traced; the item keeps its other attributes
                            // and the transformation goes on.
                            System.Diagnostics.Trace.WriteLine(String.Format("Failed to retrieve the field '{0}' from listitem '{1}'.\r\n{2}", field.StaticName, item.Url, ex.ToString()));
                        }
                    }
                }
            }
            else
            {
                XmlElement noListItemsElement = document.CreateElement(NODENAME_NOLISTITEMS);
                document.AppendChild(noListItemsElement);
            }

            // Perform the transformation
            t.Transform(document, argumentlist, output);
        }
        #endregion
    }
}
