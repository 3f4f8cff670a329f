<%@ Control Language="C#" Inherits="XSLTListitemWebPart.AssetUrlSelectorEditorPartControl, Weltevik.Solutions" %>
<%@ Register TagPrefix="Publishing" Namespace="Microsoft.SharePoint.Publishing.WebControls" Assembly="Microsoft.SharePoint" %>
<div><asp:Label ID="HeaderLabel" runat="server" /></div>
<div><Publishing:AssetUrlSelector ID="Selector" runat="server" /></div>
