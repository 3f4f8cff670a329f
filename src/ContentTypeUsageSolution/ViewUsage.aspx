<%@ Page Language="C#" Inherits="ContentTypeUsageSolution.ViewUsage, Weltevik.Solutions" %>
<html>
<head runat="server"><title>Content type usage</title></head>
<body><form runat="server">
<asp:Repeater ID="Repeater1" runat="server">
<HeaderTemplate><table><tr><th>Url</th><th>List</th></tr></HeaderTemplate>
<ItemTemplate><tr><td><a href="<%# Eval("Url") %>"><%# Eval("Url") %></a></td><td><%# Eval("IsUrlToList") %></td></tr></ItemTemplate>
<FooterTemplate></table></FooterTemplate>
</asp:Repeater>
</form></body>
</html>
