<%@ Page Language="C#" Inherits="Weltevik.Moss2007.XmlSitemapSolution2.ManageXmlSitemap, Weltevik.Solutions" %>
<html>
<head runat="server"><title>XML sitemap</title></head>
<body><form runat="server">
<asp:CheckBox ID="cbEnabled" runat="server" Text="Write an XML sitemap every night" />
<p>Site URL in the sitemap: <asp:TextBox ID="tbSiteUrl" runat="server" Columns="60" /></p>
<asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
</form></body>
</html>
