<%@ Control Language="C#" Inherits="MultiLevelSelectField.MultiLevelSelectFieldEditor, Weltevik.Solutions" %>
<%@ Register TagPrefix="Publishing" Namespace="Microsoft.SharePoint.Publishing.WebControls" Assembly="Microsoft.SharePoint" %>
<p>List: <Publishing:AssetUrlSelector ID="ausList" runat="server" /></p>
