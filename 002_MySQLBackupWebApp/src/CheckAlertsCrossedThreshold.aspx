<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.CheckAlertsCrossedThreshold" MasterPageFile="~/SiteMaster.Master" Title="Check Alerts Crossed Threshold" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Check alerts crossed threshold</h2>
    <table>
        <tr>
            <td><asp:Label ID="Label1" runat="server" Text="Server" AssociatedControlID="DropDownListAlertServer" /></td>
            <td><asp:DropDownList ID="DropDownListAlertServer" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="Label2" runat="server" Text="Since last" /></td>
            <td>
                <%-- Read by the code as Request.Form["DropDownListDashboardSinceLastNDay"]. --%>
                <select name="DropDownListDashboardSinceLastNDay">
                    <option value="1">1 day</option>
                    <option value="7">7 days</option>
                    <option value="30">30 days</option>
                    <option value="Custom Date">Custom Date</option>
                </select>
            </td>
        </tr>
    </table>
    <asp:Panel ID="PanelCustomDateFilter" runat="server">
        <asp:Label ID="Label4" runat="server" Text="From" AssociatedControlID="TextBoxStartDate" />
        <asp:TextBox ID="TextBoxStartDate" runat="server" TextMode="Date" />
        <asp:Label ID="Label5" runat="server" Text="To" AssociatedControlID="TextBoxEndDate" />
        <asp:TextBox ID="TextBoxEndDate" runat="server" TextMode="Date" />
    </asp:Panel>
    <asp:Button ID="ButtonAlertReportSubmit" runat="server" Text="Submit" OnClick="ButtonAlertReportSubmit_Click" />
    <p><asp:Label ID="Label8" runat="server" /></p>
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
        <asp:Literal ID="Literal_Rpt_CPU_Usage_Hourly_Average" runat="server" />
        <asp:Literal ID="Literal_Rpt_CPU_Minute_Log" runat="server" />
        <asp:Literal ID="Literal_Rpt_RAM_Usage_Hourly_Average" runat="server" />
        <asp:Literal ID="Literal_Rpt_RAM_Minute_Log" runat="server" />
        <h3><asp:Label ID="LabelConnectivityHeaderText" runat="server" Text="Server connectivity" /></h3>
        <asp:GridView ID="GridViewServerConnectivity" runat="server" AutoGenerateColumns="true" />
        <h3><asp:Label ID="Label7" runat="server" Text="SQL Server error log" /></h3>
        <asp:GridView ID="GridViewSQLServerFilteredErrorLog" runat="server" AutoGenerateColumns="true" />
    </asp:Panel>
</asp:Content>
