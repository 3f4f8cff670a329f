<%@ Page Language="C#" Inherits="Microsoft.SharePoint.ApplicationPages.FieldEditPage" %>
<%-- Stand-in for SharePoint's column page: the column's name and its type's field editor. --%>
<html>
<head runat="server"><title>Column</title></head>
<body><form runat="server">
<p>Column name: <asp:TextBox ID="DisplayName" runat="server" /></p>
<asp:PlaceHolder ID="Editor" runat="server" />
<asp:Button ID="Save" runat="server" Text="OK" OnClick="Save_Click" />
<asp:Label ID="Status" runat="server" />
</form></body>
</html>
