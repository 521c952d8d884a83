<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.POC_Test" MasterPageFile="~/SiteMaster.Master" Title="Alert Jobs" %>
<%-- Class POC_Test: today's connectivity and the open notification count of every SQL Server alert job (JobType 8). --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <asp:DataList ID="dlAlertJobs" runat="server" RepeatColumns="3" RepeatDirection="Horizontal">
        <ItemTemplate>
            <b><%# Eval("ServerAddress") %></b><br />
            <%# Eval("Frequency") %><br />
            Last check: <%# Eval("LastCheck") %><br />
            Connected: <%# Eval("ServerConnected") %><br />
            Notifications: <%# Eval("cnt") %>
        </ItemTemplate>
    </asp:DataList>
</asp:Content>
