<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.WebForm1" MasterPageFile="~/SiteMaster.Master" Title="Alert Log Reports" %>
<%-- Class WebForm1 (QuestSQLPlanner.aspx.cs) declares its controls as fields (no designer file). Five RDLC reports of one
     alert job (Session["JobID"] or the first job listed); the period values are whole days. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <asp:Label ID="Label1" runat="server" Text="Server" />
    <asp:DropDownList ID="DropDownListAlertServer" runat="server" />
    <asp:Label ID="Label2" runat="server" Text="Period" />
    <asp:DropDownList ID="DropDownListDashboardSinceLastNDays" runat="server">
        <asp:ListItem Value="1" Text="Last 1 day" />
        <asp:ListItem Value="7" Text="Last 7 days" />
        <asp:ListItem Value="30" Text="Last 30 days" />
    </asp:DropDownList>
    <asp:Label ID="Label3" runat="server" Text="Show dismissed alerts" />
    <asp:CheckBox ID="CheckBoxShowDismissData" runat="server" />
    <asp:Button ID="ButtonAlertReportSubmit" runat="server" Text="Submit" OnClick="ButtonAlertReportSubmit_Click" />
    <rsweb:ReportViewer ID="ReportViewerCPU_Log" runat="server" />
    <rsweb:ReportViewer ID="ReportViewerRAM_Log" runat="server" />
    <rsweb:ReportViewer ID="ReportViewerDriveSize_Log" runat="server" />
    <rsweb:ReportViewer ID="ReportViewerServerConnectivity" runat="server" />
    <rsweb:ReportViewer ID="ReportViewerServerError_Log" runat="server" />
</asp:Content>
