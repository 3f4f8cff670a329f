<%@ Page Language="C#" Inherits="DeadLinkChecker.CheckForDeadLinks, Weltevik.Solutions" %>
<html>
<head runat="server"><title>Check for dead links</title></head>
<body><form runat="server">
<asp:HyperLink ID="hlBrokenLinks" runat="server" Text="Broken links" />
<asp:Button ID="btnCheck" runat="server" Text="Check now" OnClick="btnCheck_OnClick" />
</form></body>
</html>
