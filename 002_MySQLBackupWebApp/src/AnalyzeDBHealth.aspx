<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.AnalyzeDBHealth" MasterPageFile="~/SiteMaster.Master" Title="Database Storage Analysis" %>
<%-- Opened by AnalyzeDB_Drive_Storage (a row of GridView_OVERALL_DBSIZE in Session), which fills the reports on first load.
     The code-behind declares its controls as fields (no designer file). --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <asp:Panel ID="Panel_Filters" runat="server">
        <asp:Label ID="Label1" runat="server" Text="Server" />
        <asp:DropDownList ID="DropDownListAlertServer" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownListAlertServer_SelectedIndexChanged" />
        <asp:Label ID="Label6" runat="server" Text="Database" />
        <asp:ListBox ID="ListBoxListDatabase" runat="server" />
        <asp:Label ID="Label2" runat="server" Text="Period" />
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
        <asp:Button ID="ButtonAlertReportSubmit" runat="server" Text="Submit" OnClick="ButtonAlertReportSubmit_Click" />
    </asp:Panel>
    <rsweb:ReportViewer ID="ReportViewerSingle_DB_Space_Overall" runat="server" />
    <rsweb:ReportViewer ID="ReportViewer_TBL_SPC_DATEWISE_TREND" runat="server" />
    <asp:GridView ID="GridView_OVERALL_TableSIZE" runat="server" AutoGenerateColumns="true" />
</asp:Content>
