<%@ Page Language="C#" %>
<%@ Register Assembly="Weltevik.Solutions" Namespace="GoogleAJAXLibrariesAPI" TagPrefix="g" %>
<html><body>
<g:GoogleAjaxApiLoader runat="server" ScriptUrl="http://www.google.com/jsapi" SslScriptUrl="https://www.google.com/jsapi" />
<g:ScriptLoader runat="server" Name="jquery" Version="1.3" />
</body></html>
