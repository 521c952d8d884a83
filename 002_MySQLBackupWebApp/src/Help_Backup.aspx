<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Help_Backup" MasterPageFile="~/SiteMaster.Master" Title="Help - Database Backup" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Help</h2>
    <p>
        <asp:HyperLink ID="HyperLinkHealthAnalysis" runat="server" NavigateUrl="~/Help_HealthAnalysis_Monitor.aspx" Text="Health analysis and monitoring" /> |
        <asp:HyperLink ID="HyperLinkBackup" runat="server" NavigateUrl="~/Help_Backup.aspx" Text="Database backup" /> |
        <asp:HyperLink ID="HyperLink2" runat="server" NavigateUrl="~/Help_NotificationSetting.aspx" Text="Notification settings" /> |
        <asp:HyperLink ID="HyperLinkScriptingAutomation" runat="server" NavigateUrl="~/Help_Scripting_Automation.aspx" Text="Scripting automation" /> |
        <asp:HyperLink ID="HyperLinkIndexJob" runat="server" NavigateUrl="~/Index_Shrink_DB.aspx" Text="Index and shrink job" />
    </p>
    <asp:Panel ID="Panel_Understanding_Notification" runat="server">
        <h3>Notifications</h3>
        <p>Every job can send an e-mail when it fails, when it succeeds, or always. The mail server is set under Settings.</p>
    </asp:Panel>
    <asp:Panel ID="PanelUnderstanding_DB_backup" runat="server">
        <h3>Creating a backup job</h3>
        <p>Enter a job name, the SQL Server and a login, then Connect and tick the databases to back up.
            Choose full, differential or transaction log backup, the options (compression, copy only, checksum, verify,
            encryption, deleting old files) and the folders of the backup files, then the e-mail setting, and save the job.</p>
        <p><asp:HyperLink ID="HyperLink1" runat="server" NavigateUrl="~/Default.aspx" Text="Create a backup job" /></p>
    </asp:Panel>
    <asp:Panel ID="Panel_Understanding_DB_backup" runat="server">
        <h3>Running and scheduling</h3>
        <p>A saved job is listed on the dashboard's job list, where it can be run at once, scheduled, edited or deleted.</p>
    </asp:Panel>
</asp:Content>
