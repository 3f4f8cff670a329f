// The web reference to SharePoint's Lists web service (Lists.asmx): the one method the copy job calls.
namespace Weltevik.Moss2007.ContentCopySolution.SPWSLists {
    
    [System.Web.Services.WebServiceBindingAttribute(Name="ListsSoap", Namespace="http://schemas.microsoft.com/sharepoint/soap/")]
    public partial class Lists : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// Each new client takes its endpoint from the project's settings entry. Setting Url
        /// afterwards points the client at another site's service.
        /// </summary>
        public Lists() {
            this.Url = global::Weltevik.Moss2007.ContentCopySolution.Properties.Settings.Default.Weltevik_Moss2007_ContentCopySolution_SPWSLists_Lists;
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://schemas.microsoft.com/sharepoint/soap/GetListItems", RequestNamespace="http://schemas.microsoft.com/sharepoint/soap/", ResponseNamespace="http://schemas.microsoft.com/sharepoint/soap/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Xml.XmlNode GetListItems(string listName, string viewName, System.Xml.XmlNode query, System.Xml.XmlNode viewFields, string rowLimit, System.Xml.XmlNode queryOptions, string webID) {
            // Invoke sends the SOAP action named in the attribute above. It serializes these
            // arguments in the order of the method's parameters, so the array must keep that
            // order.
            object[] results = this.Invoke("GetListItems", new object[] {
                        listName,
                        viewName,
                        query,
                        viewFields,
                        rowLimit,
                        queryOptions,
                        webID});
            // The wrapped response holds one return value, the XML node of the result. The caller
            // must read that node itself.
            return ((System.Xml.XmlNode)(results[0]));
        }
    }
}
