<%@ Page Language="C#" Inherits="Weltevik.Moss2007.ContentChangesOverviewSolution.ChangesOverviewTree, Weltevik.Solutions" %>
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
<SharePoint:SPTreeView ID="tvChanges" runat="server" />
</form></body>
</html>
