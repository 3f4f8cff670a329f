// Stand-in for SharePoint's XSLT web parts: the data as XML, transformed by the part's XSL (inline, or the file its
// link names in the site collection, whose imports are read from the site collection too) with its argument list.
using System;
using System.IO;
using System.Text;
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

        /// <summary>The server-relative URL of an XSL file in the site collection, used when Xsl is empty.</summary>
        public string XslLink { get; set; }

        /// <summary>The data the XSL renders.</summary>
        protected virtual string GetXmlData()
        {
            return "<dsQueryResponse/>";
        }

        /// <summary>The link of the XSL to render with.</summary>
        protected virtual string GetXslLink()
        {
            return XslLink;
        }

        protected virtual void ModifyXsltArgumentList(ArgumentClassWrapper argList) { }

        /// <summary>Binds the part to its data again; the XSL reads the data as it renders. (Mono's Part.DataBind throws.)</summary>
        public override void DataBind()
        {
            OnDataBinding(EventArgs.Empty);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            XslCompiledTransform transform = new XslCompiledTransform();
            SiteFileResolver resolver = new SiteFileResolver(SPContext.Current.Site);
            if (string.IsNullOrEmpty(Xsl))
                transform.Load(GetXslLink(), XsltSettings.Default, resolver);
            else
                transform.Load(XmlReader.Create(new StringReader(Xsl)), XsltSettings.Default, resolver);
            ArgumentClassWrapper arguments = new ArgumentClassWrapper();
            ModifyXsltArgumentList(arguments);
            transform.Transform(XmlReader.Create(new StringReader(GetXmlData())), arguments.Arguments, writer);
        }
    }

    // Reads XSL files (and what they import) from the site collection by their URL.
    internal class SiteFileResolver : XmlUrlResolver
    {
        private readonly SPSite site;

        public SiteFileResolver(SPSite site) { this.site = site; }

        public override Uri ResolveUri(Uri baseUri, string relativeUri)
        {
            return new Uri(baseUri ?? new Uri(site.Url + "/"), relativeUri);
        }

        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            return new MemoryStream(site.RootWeb.GetFile(Uri.UnescapeDataString(absoluteUri.AbsolutePath)).OpenBinary());
        }
    }
}
