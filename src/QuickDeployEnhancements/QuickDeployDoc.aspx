<%@ Page Language="C#" Inherits="QuickDeployEnhancements.QuickDeployDoc, Weltevik.Solutions" MasterPageFile="/_layouts/application.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Quick Deploy</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">

<input type="button" value="Go back" onclick="GoBack()" />
</asp:Content>
