<%@ Page Language="C#" Inherits="GoogleAnalyticsSolution.ManageGoogleAnalytics, Weltevik.Solutions" %>
<html>
<head runat="server"><title>Google Analytics</title></head>
<body><form runat="server">
<p><asp:Label ID="lblStatus" runat="server" /></p>
<p>Zone: <asp:DropDownList ID="ddlZone" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ZoneChanged" /> <asp:Label ID="lblZoneUrls" runat="server" /></p>
<h3>Tracker code</h3>
<p>Parent webs: <asp:Label ID="lblParentCode" runat="server" /></p>
<p><asp:RadioButton ID="rbInherit" runat="server" GroupName="TrackerCode" Text="Inherit" Checked="true" />
<asp:RadioButton ID="rbOverride" runat="server" GroupName="TrackerCode" Text="Override" /> <asp:TextBox ID="tbWebTrackerCode" runat="server" />
<asp:RadioButton ID="rbDisable" runat="server" GroupName="TrackerCode" Text="Disable" /></p>
<h3>Track authenticated users</h3>
<p>Parent webs: <asp:Label ID="lblParentTA" runat="server" /></p>
<p><asp:RadioButton ID="rbTAInherit" runat="server" GroupName="TrackAuthenticated" Text="Inherit" />
<asp:RadioButton ID="rbTAEnabled" runat="server" GroupName="TrackAuthenticated" Text="Enabled" />
<asp:RadioButton ID="rbTADisabled" runat="server" GroupName="TrackAuthenticated" Text="Disabled" /></p>
<h3>Track edit mode</h3>
<p>Parent webs: <asp:Label ID="lblParentTE" runat="server" /></p>
<p><asp:RadioButton ID="rbTEInherit" runat="server" GroupName="TrackEditMode" Text="Inherit" />
<asp:RadioButton ID="rbTEEnabled" runat="server" GroupName="TrackEditMode" Text="Enabled" />
<asp:RadioButton ID="rbTEDisabled" runat="server" GroupName="TrackEditMode" Text="Disabled" /></p>
<asp:Button ID="btnSave" runat="server" Text="Save" OnClick="SaveClick" />
</form></body>
</html>
