<%@ Page Language="C#" Inherits="Weltevik.Moss2007.ContentChangesOverviewSolution.ChangesOverview, Weltevik.Solutions" %>
<%@ Register TagPrefix="cco" Namespace="Weltevik.Moss2007.ContentChangesOverviewSolution" Assembly="Weltevik.Solutions" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<head runat="server"><title>Content changes</title></head>
<body><form runat="server">
<cco:ObjectTypesMenuButton ID="menuObjecTypes" runat="server" />
<cco:ChangeTypesMenuButton ID="menuChangeTypes" runat="server" />
<cco:StartTimeMenuButton ID="menuStarttime" runat="server" />
<cco:CDPathMenuButton ID="menuCDPath" runat="server" />
<asp:Button ID="btnRefresh" runat="server" Text="Refresh" OnClick="btnRefresh_Click" />
<asp:Label ID="lblNoChanges" runat="server" Text="There are no changes." Visible="false" />
<SharePoint:SPGridView ID="gvChanges" runat="server" AutoGenerateColumns="false" OnRowDataBound="gvChanges_RowDataBound">
<Columns>
<asp:TemplateField HeaderText="#"><ItemTemplate><asp:Label ID="lblIndex" runat="server" /></ItemTemplate></asp:TemplateField>
<asp:TemplateField HeaderText="Time"><ItemTemplate><asp:Label ID="lblTime" runat="server" /></ItemTemplate></asp:TemplateField>
<asp:TemplateField HeaderText="Change"><ItemTemplate><asp:Label ID="lblChangeType" runat="server" /></ItemTemplate></asp:TemplateField>
<asp:TemplateField HeaderText="Type"><ItemTemplate><asp:Label ID="lblType" runat="server" /></ItemTemplate></asp:TemplateField>
<asp:TemplateField HeaderText="Object"><ItemTemplate><asp:HyperLink ID="hlItem" runat="server" /></ItemTemplate></asp:TemplateField>
<asp:TemplateField HeaderText="User"><ItemTemplate><asp:Label ID="lblUser" runat="server" /></ItemTemplate></asp:TemplateField>
</Columns>
</SharePoint:SPGridView>
</form></body>
</html>
