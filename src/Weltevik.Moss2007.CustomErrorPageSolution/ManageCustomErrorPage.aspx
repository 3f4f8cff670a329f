<%@ Page Language="C#" Inherits="Weltevik.Moss2007.CustomErrorPageSolution.ManageCustomErrorPage, Weltevik.Solutions" %>
<html>
<head runat="server"><title>Custom error page</title></head>
<body><form runat="server">
<asp:RadioButtonList ID="rblOptions" runat="server" AutoPostBack="true" OnSelectedIndexChanged="rblOptions_OnSelectedIndexChanged">
<asp:ListItem Value="Inherit" Text="Inherit from the parent web" />
<asp:ListItem Value="Enabled" Text="Use this error page" />
<asp:ListItem Value="Disabled" Text="No custom error page" />
</asp:RadioButtonList>
<asp:TextBox ID="tbErrorPageUrl" runat="server" Columns="80" />
<asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
</form></body>
</html>
