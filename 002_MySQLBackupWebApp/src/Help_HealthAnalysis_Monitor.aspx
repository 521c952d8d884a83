<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Help_HealthAnalysis_Monitor" MasterPageFile="~/SiteMaster.Master" Title="Help - Health Analysis and Monitoring" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Help: health analysis and monitoring</h2>
    <asp:Panel ID="PanelUnderstanding_DB_Health" runat="server">
        <p>A monitoring (alert) job connects to a SQL Server at a set interval and collects CPU, memory, drive space,
            error log, blocking, backup and job history data. When a value crosses the job's thresholds an alert is
            recorded and, if set, an e-mail is sent. The dashboards and reports show the collected data.</p>
        <p><a href="CreateAlert.aspx">Create a monitoring job</a> | <a href="Help_Backup.aspx">Back to help</a></p>
    </asp:Panel>
</asp:Content>
