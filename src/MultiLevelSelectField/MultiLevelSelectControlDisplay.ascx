<%-- Mono's page parser takes the same ID in two templates of one file for a duplicate, so the display template has a file of its own. --%>
<%@ Control Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:RenderingTemplate ID="WeltevikMastWss3TemplatesMultiLevelSelectControlDisplay" runat="server">
  <Template><asp:TreeView ID="TreeView1" runat="server" ShowCheckBoxes="All" ExpandDepth="FullyExpand" Enabled="false" /></Template>
</SharePoint:RenderingTemplate>
