<%@ Page Language="C#" Inherits="Weltevik.Wss3.DependencySpiderSolution.PageDependencies, Weltevik.Solutions" %>
<html>
<head runat="server"><title>Page dependencies</title></head>
<body><form runat="server"><asp:PlaceHolder ID="MainContent" runat="server" /></form></body>
</html>
