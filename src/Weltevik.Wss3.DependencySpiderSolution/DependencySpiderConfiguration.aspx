<%@ Page Language="C#" Inherits="Weltevik.Wss3.DependencySpiderSolution.DependencySpiderConfiguration, Weltevik.Solutions" %>
<%@ Register TagPrefix="pub" Namespace="Microsoft.SharePoint.Publishing.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<head runat="server"><title>Dependency spider settings</title></head>
<body><form runat="server">
<asp:PlaceHolder ID="MainContent" runat="server">
<p><asp:CheckBox ID="cbEnabled" runat="server" Text="Spider this site collection" /></p>
<p><asp:CheckBox ID="cbSpiderEnabled" runat="server" Text="Follow the links found" /></p>
<p><asp:CheckBox ID="cbStoreMap" runat="server" Text="Store the dependency map" /></p>
<p>Report to web: <pub:AssetUrlSelector ID="selReportingList" runat="server" /></p>
<p>Exclude (a regular expression a line): <asp:TextBox ID="tbExcludeCrawlRules" runat="server" TextMode="MultiLine" Rows="4" Columns="60" /></p>
<p>Include (a regular expression a line): <asp:TextBox ID="tbIncludeCrawlRules" runat="server" TextMode="MultiLine" Rows="4" Columns="60" /></p>
<asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
<asp:Label ID="lblStatus" runat="server" />
</asp:PlaceHolder>
</form></body>
</html>
