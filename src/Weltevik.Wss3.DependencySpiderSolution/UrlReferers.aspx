<%@ Page Language="C#" Inherits="Weltevik.Wss3.DependencySpiderSolution.UrlReferers, Weltevik.Solutions" %>
<html>
<head runat="server"><title>Referers</title></head>
<body><form runat="server">
<asp:PlaceHolder ID="MainContent" runat="server">
<asp:TextBox ID="tbUrl" runat="server" Columns="80" /> <asp:Button ID="btnSearch" runat="server" Text="Search" OnClick="Search_Click" />
<asp:Repeater ID="rptReferers" runat="server"><HeaderTemplate><ul></HeaderTemplate><ItemTemplate><li id="listitem" runat="server"><asp:HyperLink ID="hyperlink" runat="server" /></li></ItemTemplate><FooterTemplate></ul></FooterTemplate></asp:Repeater>
</asp:PlaceHolder>
</form></body>
</html>
