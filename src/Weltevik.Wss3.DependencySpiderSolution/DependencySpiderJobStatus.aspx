<%@ Page Language="C#" Inherits="Weltevik.Wss3.DependencySpiderSolution.DependencySpiderJobStatus, Weltevik.Solutions" %>
<html>
<head runat="server"><title>Dependency spider status</title></head>
<body><form runat="server">
<asp:PlaceHolder ID="MainContent" runat="server">
<table>
<tr><td>Indexing started</td><td><asp:Label ID="lblIndexerStarted" runat="server" /></td><td>completed</td><td><asp:Label ID="lblIndexerCompleted" runat="server" /></td><td>files</td><td><asp:Label ID="lblIndexerCount" runat="server" /></td></tr>
<tr><td>Spidering started</td><td><asp:Label ID="lblSpiderStarted" runat="server" /></td><td>completed</td><td><asp:Label ID="lblSpiderCompleted" runat="server" /></td><td>requests</td><td><asp:Label ID="lblSpiderCount" runat="server" /></td></tr>
<tr><td>Data (KB)</td><td><asp:Label ID="lblSpiderData" runat="server" /></td><td>Map (KB)</td><td><asp:Label ID="lblDatasetSize" runat="server" /></td></tr>
</table>
<h3>SharePoint files nothing links to</h3>
<asp:Repeater ID="rptUnlinkedSPObjects" runat="server"><HeaderTemplate><ul></HeaderTemplate><ItemTemplate><li><%# HttpUtility.HtmlEncode(Eval("Url")) %></li></ItemTemplate><FooterTemplate></ul></FooterTemplate></asp:Repeater>
<h3>Resources with errors</h3>
<asp:Repeater ID="rptErrors" runat="server"><HeaderTemplate><ul></HeaderTemplate><ItemTemplate><li><%# HttpUtility.HtmlEncode(Eval("Url")) %> (<%# HttpUtility.HtmlEncode(Eval("ContentType")) %>) <asp:HyperLink ID="Referer" runat="server" Text="Referers" /></li></ItemTemplate><FooterTemplate></ul></FooterTemplate></asp:Repeater>
</asp:PlaceHolder>
</form></body>
</html>
