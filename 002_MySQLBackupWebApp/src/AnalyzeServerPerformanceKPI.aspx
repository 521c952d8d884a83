<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.AnalyzeServerPerformanceKPI" MasterPageFile="~/SiteMaster.Master" Title="Server Performance KPI" %>
<%-- The code writes Chart.js 2.x charts (canvas + inline "new Chart(...)") into the Literals, so Chart.js is loaded first. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <script src="https://cdn.jsdelivr.net/npm/chart.js@2.9.4/dist/Chart.min.js"></script>
    <asp:DropDownList ID="DropDownList_CustName" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownList_CustName_SelectedIndexChanged" />
    <asp:DropDownList ID="DropDownListAlertServer" runat="server" />
    <select name="DropDownListDashboardSinceLastNDay">
        <option value="1">Last 1 day</option>
        <option value="7">Last 7 days</option>
        <option value="30">Last 30 days</option>
        <option value="Custom Date">Custom Date</option>
    </select>
    <asp:Panel ID="PanelCustomDateFilter" runat="server">
        <asp:Label ID="Label4" runat="server" Text="Start date" />
        <asp:TextBox ID="TextBoxStartDate" runat="server" />
        <asp:Label ID="Label5" runat="server" Text="End date" />
        <asp:TextBox ID="TextBoxEndDate" runat="server" />
    </asp:Panel>
    <asp:Label ID="Label8" runat="server" />
    <asp:Button ID="ButtonAlertReportSubmit" runat="server" Text="Submit" OnClick="ButtonAlertReportSubmit_Click" />

    <asp:Panel ID="Panel_Show_Server_AnalyticReport" runat="server" Visible="false">
        <rsweb:ReportViewer ID="ReportViewerNo_Of_Connection_Count" runat="server" />
        <rsweb:ReportViewer ID="ReportViewerNo_Of_Connection_Count_Srvr_Level" runat="server" />
        <asp:Literal ID="LiteralBufferPoolMemory" runat="server" />
        <asp:Literal ID="LiteralSQLCompliation" runat="server" />
        <asp:Literal ID="LiteralBufferCacheHitRatio" runat="server" />
        <asp:Literal ID="LiteralCheckpointpagessec" runat="server" />
        <asp:Literal ID="LiteralCachePage" runat="server" />
        <asp:Literal ID="LiteralDatabasePages" runat="server" />
        <asp:Literal ID="LiteralSQLCacheMemory" runat="server" />
        <asp:Literal ID="LiteralLazyWrite" runat="server" />
        <asp:Literal ID="LiteralLockMemory" runat="server" />
        <asp:Literal ID="LiteralPageLifeExpectencyinseconds" runat="server" />
    </asp:Panel>
</asp:Content>
