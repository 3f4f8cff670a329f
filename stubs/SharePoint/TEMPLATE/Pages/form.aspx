<%-- Stand-in for SharePoint's list form page (NewForm.aspx, EditForm.aspx, DispForm.aspx): the list's fields as their field controls. --%>
<%@ Page Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<head runat="server"><title>Form</title></head>
<body><form runat="server">
<SharePoint:ListFieldIterator ID="Fields" runat="server" />
<SharePoint:SaveButton ID="Save" runat="server" Text="Save" />
</form></body>
</html>
