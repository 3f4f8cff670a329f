<%@ Page Language="C#" Inherits="Microsoft.SharePoint.ApplicationPages.JobEditPage, Microsoft.SharePoint.ApplicationPages.Administration" %>
<html>
<head runat="server"><title>Edit Timer Job</title></head>
<body><form runat="server">
<asp:Label ID="LabelJobTitle" runat="server" />
<asp:Panel ID="PanelLastRun" runat="server"><asp:Label ID="LabelLastRunTime" runat="server" /></asp:Panel>
<asp:Button ID="BtnEditJob" runat="server" Text="OK" UseSubmitBehavior="false" OnClick="BtnEditJob_Click" />
<asp:Button ID="BtnDeleteJob" runat="server" Text="Delete" Visible="false" OnClick="BtnDeleteJob_Click" />
</form></body>
</html>
