<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.HighAvailability_AO_Hstry_Err" MasterPageFile="~/SiteMaster.Master" Title="Always On Error History" %>
<%-- GridView_AlwaysOn_rpt: keys JobID, replica_server_name, role_desc, Availability_Group_Name, Err_Date (in this order,
     as the code reads DataKeys Values[0..4]); the code hides Columns[1] and reads cells 0-4. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <asp:Label ID="Label1" runat="server" Text="Server" />
    <asp:DropDownList ID="DropDownListAlertServer" runat="server" />
    <asp:Label ID="Label3" runat="server" Text="Availability group" />
    <asp:DropDownList ID="DropDownListAGName" runat="server" />
    <asp:Label ID="Label6" runat="server" Text="Replica" />
    <asp:DropDownList ID="DropDownList_Replica" runat="server" />
    <asp:Label ID="Label7" runat="server" Text="Role" />
    <asp:DropDownList ID="DropDownListRole" runat="server" />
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
    <asp:Panel ID="Panel_SrvrAO" runat="server">
        <asp:Label ID="Label_ref_time" runat="server" />
        <asp:GridView ID="GridView_AlwaysOn_rpt" runat="server" AutoGenerateColumns="false"
            DataKeyNames="JobID,replica_server_name,role_desc,Availability_Group_Name,Err_Date" OnRowDataBound="GridView_AlwaysOn_rpt_RowDataBound">
            <Columns>
                <asp:BoundField DataField="Err_Date" HeaderText="Date" />
                <asp:BoundField DataField="JobID" HeaderText="JobID" />
                <asp:BoundField DataField="Server_Name" HeaderText="Server" />
                <asp:BoundField DataField="Availability_Group_Name" HeaderText="Availability group" />
                <asp:BoundField DataField="replica_server_name" HeaderText="Replica" />
                <asp:BoundField DataField="role_desc" HeaderText="Role" />
                <asp:BoundField DataField="Error_Count" HeaderText="Errors" />
                <asp:BoundField DataField="Last_Error_DateTime" HeaderText="Last error" />
                <asp:TemplateField HeaderText="Details">
                    <ItemTemplate>
                        <asp:GridView ID="gvAO_DB_RPT" runat="server" AutoGenerateColumns="true" OnRowDataBound="gvAO_DB_RPT_RowDataBound" />
                        <asp:Button ID="ButtonServerLevelAlert" runat="server" Text="Alerts" OnClick="Open_ServerLevelAlert_rpt" />
                    </ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
    </asp:Panel>
</asp:Content>
