<%@ Control Language="C#" Inherits="LanguageConfigurationSolution.LanguageConfigurationListSelector, Weltevik.Solutions" %>
<%@ Register TagPrefix="pub" Namespace="Microsoft.SharePoint.Publishing.WebControls" Assembly="Microsoft.SharePoint" %>
<pub:AssetUrlSelector ID="AssetUrlSelector1" runat="server" />
