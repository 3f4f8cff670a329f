<%@ Page Language="C#" Inherits="QuickDeployEnhancements.QuickDeployInitiate, Weltevik.Solutions" MasterPageFile="/_layouts/application.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Quick Deploy jobs</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<asp:Label ID="errormessage" runat="server" />
<asp:Repeater ID="JobRepeater" runat="server">
<HeaderTemplate><table><tr><th>Name</th><th>Enabled</th><th>Last run</th><th>Status</th><th>Next run</th><th>Waiting</th><th></th></tr></HeaderTemplate>
<ItemTemplate><tr><td><%# Eval("Name") %></td><td><%# Eval("IsEnabled") %></td><td><%# Eval("LastRunTime") %></td><td><%# Eval("LastStatus") %>: <%# Eval("LastRunStatusMessage") %></td><td><%# Eval("NextRunTime") %></td><td><%# Eval("QuickDeployItems") %></td><td><asp:Button ID="Start" runat="server" Text="Start" OnClick="Start_Click" /><asp:Button ID="Clear" runat="server" Text="Clear" OnClick="Clear_Click" /></td></tr></ItemTemplate>
<FooterTemplate></table></FooterTemplate>
</asp:Repeater>
</asp:Content>
