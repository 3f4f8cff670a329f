<%@ Control Language="C#" Inherits="Weltevik.Moss2007.TimerJobServerSelectorSolution.ServerSelectorControl, Weltevik.Solutions" %>
<%@ Register Assembly="Microsoft.SharePoint" Namespace="Microsoft.SharePoint.WebControls" TagPrefix="wssawc" %>
<asp:CheckBox ID="cbServerSelected" runat="server" Text="Run on server" />
<wssawc:ServerSelector ID="selector" runat="server" />
