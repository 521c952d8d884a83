<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Analytical_Report_List" MasterPageFile="~/SiteMaster.Master" Title="Analytical Reports" %>
<%-- No code runs here (empty Page_Load, no controls): a list of links to the analytical report pages. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <ul>
        <li><a href="AnalyzeServerPerformanceKPI.aspx">Server Performance KPI</a></li>
        <li><a href="AnalyzeDB_Drive_Storage.aspx">Database and Drive Storage</a></li>
        <li><a href="AnalyseWaits.aspx">Waits and IO</a></li>
        <li><a href="AnalyseLongQueries.aspx">Long Running Queries</a></li>
        <li><a href="QuestSQLPlanner.aspx">Alert Log Reports</a></li>
        <li><a href="Audit_Report_Overall.aspx">SQL Server Audit</a></li>
    </ul>
</asp:Content>
