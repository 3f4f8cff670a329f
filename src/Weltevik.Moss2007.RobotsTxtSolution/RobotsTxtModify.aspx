<%@ Page Language="C#" Inherits="Weltevik.Moss2007.RobotsTxtSolution.RobotsTxtModify, Weltevik.Solutions" %>
<html>
<head runat="server"><title>Robots.txt</title></head>
<body><form runat="server">
<asp:TextBox ID="tbContent" runat="server" TextMode="MultiLine" Rows="20" Columns="80" />
<p>Last modified: <asp:Label ID="lblLastModified" runat="server" /> by <asp:Label ID="lblLastModifiedBy" runat="server" /></p>
<asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
</form></body>
</html>
