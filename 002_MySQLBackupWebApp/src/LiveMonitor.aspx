<%@ Page Language="C#" AutoEventWireup="true" Async="true" Inherits="MySQLBackupWebApp.LiveMonitor" MasterPageFile="~/SiteMaster.Master" Title="Live Monitor" %>
<%-- Async: the handlers are async void methods. Timer1 posts back every 30 seconds to TimerLoadData. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <asp:Timer ID="Timer1" runat="server" Interval="30000" OnTick="TimerLoadData" />
    <rsweb:ReportViewer ID="ReportViewer_Dashboard_Srvr_Overall_CPU_Usage" runat="server" />
    <asp:GridView ID="GV_LiveMonitor" runat="server" AutoGenerateColumns="true" />
</asp:Content>
