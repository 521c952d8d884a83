<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Help_NotificationSetting" MasterPageFile="~/SiteMaster.Master" Title="Help - Notification Settings" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Help: notification settings</h2>
    <p>Jobs send their e-mails through the mail server set under Settings (SMTP server, port, user, password, SSL).
        Each job names its recipients and sends on failure, on success, or always.</p>
    <p><a href="Settings.aspx">Settings</a> | <a href="Help_Backup.aspx">Back to help</a></p>
</asp:Content>
