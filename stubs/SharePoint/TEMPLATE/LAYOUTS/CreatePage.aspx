<%@ Page Language="C#" Inherits="Microsoft.SharePoint.Publishing.Internal.CodeBehind.CreatePagePage" %>
<%-- Stand-in for MOSS Publishing's Create Page page: a title and a URL name. --%>
<html>
<head runat="server"><title>Create Page</title></head>
<body><form runat="server">
<asp:TextBox ID="titleTextBox" runat="server" />
<asp:TextBox ID="urlNameTextBox" runat="server" />
</form></body>
</html>
