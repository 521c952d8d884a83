<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.WatchLiveResourceUsage_Rpt" MasterPageFile="~/SiteMaster.Master" Title="Watch Live Resource Usage" %>
<%-- DropDownListAlertServer is a ListBox (several servers); the window is the plain select, in minutes. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <asp:Timer ID="Timer_RefreshLiveData" runat="server" Interval="60000" OnTick="Timer_RefreshLiveData_Tick" />
    <asp:Label ID="Label1" runat="server" Text="Servers" />
    <asp:ListBox ID="DropDownListAlertServer" runat="server" SelectionMode="Multiple" />
    <asp:Label ID="Label2" runat="server" Text="Last" />
    <select name="DropDownListDashboardSinceLastNDay">
        <option value="15">15 minutes</option>
        <option value="30">30 minutes</option>
        <option value="60">60 minutes</option>
        <option value="180">180 minutes</option>
    </select>
    <asp:Button ID="ButtonWatchLiveReportSubmit" runat="server" Text="Watch" OnClick="ButtonWatchLiveReportSubmit_Click" />
    <rsweb:ReportViewer ID="ReportViewer_Dashboard_Srvr_Overall_CPU_Usage" runat="server" Visible="false" />
    <rsweb:ReportViewer ID="ReportViewer_Live_Memory_Usage" runat="server" Visible="false" />
</asp:Content>
