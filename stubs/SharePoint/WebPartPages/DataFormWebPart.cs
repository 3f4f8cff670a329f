// Stand-in for SharePoint's XSLT web parts: the data as XML, transformed by the part's XSL with its argument list.
using System;
using System.IO;
using System.Web.UI;
using System.Xml;
using System.Xml.Xsl;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>The XSLT argument list a part hands its subclasses.</summary>
    public class ArgumentClassWrapper
    {
        internal readonly XsltArgumentList Arguments = new XsltArgumentList();

        public void AddExtensionObject(string namespaceUri, object extension)
        {
            Arguments.AddExtensionObject(namespaceUri, extension);
        }

        public void AddParameter(string name, string namespaceUri, object parameter)
        {
            Arguments.AddParam(name, namespaceUri, parameter);
        }
    }

    /// <summary>Marks a URL property whose link SharePoint fixes up when the site moves.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ManagedLinkAttribute : Attribute
    {
        public bool Fixup { get; set; }
    }

    public class DataFormWebPart : WebPart
    {
        /// <summary>The XSL the data is rendered with.</summary>
        public string Xsl { get; set; }

        /// <summary>The data the XSL renders.</summary>
        protected virtual string GetXmlData()
        {
            return "<dsQueryResponse/>";
        }

        protected virtual void ModifyXsltArgumentList(ArgumentClassWrapper argList) { }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            XslCompiledTransform transform = new XslCompiledTransform();
            transform.Load(XmlReader.Create(new StringReader(Xsl)));
            ArgumentClassWrapper arguments = new ArgumentClassWrapper();
            ModifyXsltArgumentList(arguments);
            transform.Transform(XmlReader.Create(new StringReader(GetXmlData())), arguments.Arguments, writer);
        }
    }
}
