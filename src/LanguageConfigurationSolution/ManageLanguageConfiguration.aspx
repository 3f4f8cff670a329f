<%@ Page Language="C#" Inherits="LanguageConfigurationSolution.ManageLanguageConfiguration, Weltevik.Solutions" %>
<%@ Register TagPrefix="lc" TagName="ListSelector" Src="/_layouts/LanguageConfiguration/LanguageConfigurationListSelector.ascx" %>
<html>
<head runat="server"><title>Language configuration</title></head>
<body><form runat="server">
<p>Configuration list: <lc:ListSelector ID="LCListSelector1" runat="server" /></p>
<p>Default sub-web: <asp:DropDownList ID="DdlDefaultSubWeb" runat="server" /></p>
<asp:CheckBoxList ID="cblRootWebSubWebs" runat="server" DataValueField="Id" DataTextField="Name" OnDataBound="CheckLanguageSubWeb" />
<asp:Button ID="btnSave" runat="server" Text="Save" OnClick="SaveClick" />
<asp:Label ID="lblStatus" runat="server" />
</form></body>
</html>
