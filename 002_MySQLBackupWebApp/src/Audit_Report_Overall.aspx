<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Audit_Report_Overall" MasterPageFile="~/SiteMaster.Master" Title="Audit Report" %>
<%-- usp_get_Audit_reports: audit events per server (CNT_BY_SRVR; cell 0 the JobID, hidden after binding, cell 1 the server
     address), per server and action (chart), then per user and action of one server (CNT_BY_SRVR_USER_NAME_ACTION_NAME;
     cell 0 the user, cell 1 the action), whose row opens Audit_Rpt_Usr_Lvl_Details_Popup.aspx. The period is the plain
     select DropDownListDashboardSinceLastNDay (Request.Form): whole days or "Custom Date". --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    Site/Customer <asp:DropDownList ID="DropDownList_CustName" runat="server" />
    Period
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
    <asp:Button ID="ButtonAuditReportSubmit" runat="server" Text="Submit" OnClick="ButtonAuditReportSubmit_Click" />
    <asp:Label ID="Label8" runat="server" Text="Server Level Audit" />
    <asp:Button ID="Button_Prev" runat="server" Text="Back" Visible="false" OnClick="Button_Prev_Click" />
    <asp:Panel ID="Panel_serverWise_Audit_Cnt" runat="server">
        <asp:GridView ID="GridView_Audit_Servers_Cnt" runat="server" AutoGenerateColumns="false">
            <Columns>
                <asp:BoundField DataField="JobID" HeaderText="JobID" />
                <asp:BoundField DataField="ServerAddress" HeaderText="Server" />
                <asp:BoundField DataField="Users_Cnt" HeaderText="Users" />
                <asp:BoundField DataField="Actions_Cnt" HeaderText="Actions" />
                <asp:BoundField DataField="Audit_Event_Cnt" HeaderText="Audit Events" />
                <asp:BoundField DataField="Last_Event_Time" HeaderText="Last Event" />
                <asp:TemplateField>
                    <ItemTemplate><asp:Button ID="ButtonUserLevel" runat="server" Text="Users" OnClick="Open_UserLevelAudit_rpt" /></ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
        <rsweb:ReportViewer ID="ReportViewer_Audit_By_Server_Cnt" runat="server" />
    </asp:Panel>
    <asp:Panel ID="Panel_UserWise_Audit_Cnt" runat="server" Visible="false">
        <asp:GridView ID="GridView_UserWise_Audit_Cnt" runat="server" AutoGenerateColumns="false">
            <Columns>
                <asp:BoundField DataField="server_principal_name" HeaderText="User" />
                <asp:BoundField DataField="action_name" HeaderText="Action" />
                <asp:BoundField DataField="Audit_Event_Cnt" HeaderText="Audit Events" />
                <asp:BoundField DataField="Last_Event_Time" HeaderText="Last Event" />
                <asp:TemplateField>
                    <ItemTemplate><asp:Button ID="ButtonDetails" runat="server" Text="Details" OnClick="Open_User_LevelGranular_Lvl_Audit_rpt" /></ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
        <rsweb:ReportViewer ID="ReportViewer_Audit_By_User_Cnt" runat="server" />
    </asp:Panel>
</asp:Content>
