<%@ Control Language="C#" Inherits="RequiredCheckboxFieldTypeSolution.RequiredCheckboxFieldControlEditor, Weltevik.Solutions" %>
<p>Text: <asp:TextBox ID="tbText" runat="server" /></p>
<p>Error message: <asp:TextBox ID="tbErrorMessage" runat="server" /></p>
