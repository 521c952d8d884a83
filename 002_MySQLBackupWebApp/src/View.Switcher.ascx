<%@ Control Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.ViewSwitcher" %>
<div id="viewSwitcher">
    <%= HttpUtility.HtmlEncode(CurrentView) %> view | <a href="<%= HttpUtility.HtmlAttributeEncode(SwitchUrl) %>" data-ajax="false">Switch to <%= HttpUtility.HtmlEncode(AlternateView) %></a>
</div>
