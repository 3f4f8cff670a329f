<%@ Page Language="C#" Inherits="Weltevik.Moss2007.UploadSolution.UploadSolutionPackagePage, Weltevik.Solutions" %>
<html>
<head runat="server"><title>Upload solution package</title></head>
<body><form runat="server" enctype="multipart/form-data">
<input type="file" id="TextFileName" runat="server" />
<asp:Button ID="BtnOk" runat="server" Text="OK" OnClick="BtnOk_Clicked" />
<asp:Label ID="lblErrorMessage" runat="server" />
</form></body>
</html>
