<%@ Page Language="C#" Inherits="LanguageConfigurationSolution.RootLandingPage, Weltevik.Solutions" %>
