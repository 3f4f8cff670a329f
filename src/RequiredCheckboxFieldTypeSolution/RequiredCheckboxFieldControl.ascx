<%@ Control Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:RenderingTemplate ID="WeltevikMastWss3TemplatesRequiredCheckboxControlDisplay" runat="server">
  <Template><asp:CheckBox ID="Checkbox" runat="server" Checked="true" Enabled="false" /></Template>
</SharePoint:RenderingTemplate>
