<%@ Page Language="C#" Inherits="Weltevik.Moss2007.CustomErrorPageSolution.GenericCustomErrorPage, Weltevik.Solutions" %>
<html>
<head runat="server"><title>Error</title></head>
<body><asp:Literal ID="litMainContent" runat="server" /></body>
</html>
