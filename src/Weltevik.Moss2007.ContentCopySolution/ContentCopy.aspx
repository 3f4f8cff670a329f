<%@ Page Language="C#" Inherits="Weltevik.Moss2007.ContentCopySolution.ContentCopy, Weltevik.Solutions" %>
<html>
<head runat="server"><title>Content copy</title></head>
<body><form runat="server">
<asp:HyperLink ID="hlBrokenLinks" runat="server" Text="Content copy definitions" />
<asp:Button ID="btnCheck" runat="server" Text="Copy now" OnClick="btnCheck_OnClick" />
</form></body>
</html>
