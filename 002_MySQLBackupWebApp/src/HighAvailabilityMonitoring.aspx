<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.HighAvailabilityMonitoring" MasterPageFile="~/SiteMaster.Master" Title="Always On Monitoring" %>
<%-- The Timer's ID is Timer_RefreshLiveData_Tick and its handler Timer_RefreshLiveData_Tick1 (as the designer and code name them).
     GridView_AlwaysOn_rpt: keys JobID, replica_server_name, role_desc; the code hides Columns[1] and reads cells 0-4;
     the grid posts back in full so that the popup script of Open_ServerLevelAlert_rpt runs. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <button id="btnRun" runat="server" onserverclick="ButtonAlertReportSubmit_Click">Run</button>
    <asp:Button ID="ButtonHstry_SyncErr" runat="server" Text="Synchronization error history" OnClick="ButtonHstry_SyncErr_Click" />
    <asp:UpdatePanel ID="UpdatePanel1" runat="server">
        <Triggers>
            <asp:PostBackTrigger ControlID="GridView_AlwaysOn_rpt" />
        </Triggers>
        <ContentTemplate>
            <asp:Timer ID="Timer_RefreshLiveData_Tick" runat="server" Interval="60000" OnTick="Timer_RefreshLiveData_Tick1" />
            <asp:Panel ID="Panel_SrvrAO" runat="server">
                <asp:Label ID="Label_ref_time" runat="server" />
                <asp:GridView ID="GridView_AlwaysOn_rpt" runat="server" AutoGenerateColumns="false"
                    DataKeyNames="JobID,replica_server_name,role_desc" OnRowDataBound="GridView_AlwaysOn_rpt_RowDataBound">
                    <Columns>
                        <asp:BoundField DataField="Server_Name" HeaderText="Server" />
                        <asp:BoundField DataField="JobID" HeaderText="JobID" />
                        <asp:BoundField DataField="replica_server_name" HeaderText="Replica" />
                        <asp:BoundField DataField="role_desc" HeaderText="Role" />
                        <asp:BoundField DataField="Synchronization_Health" HeaderText="Health" />
                        <asp:BoundField DataField="Databases" HeaderText="Databases" />
                        <asp:BoundField DataField="Max_Secondary_Lag_Seconds" HeaderText="Max lag (s)" />
                        <asp:BoundField DataField="CreateDateTime" HeaderText="Collected at" />
                        <asp:TemplateField HeaderText="Databases">
                            <ItemTemplate>
                                <asp:GridView ID="gvAO_DB_RPT" runat="server" AutoGenerateColumns="true" OnRowDataBound="gvAO_DB_RPT_RowDataBound" />
                                <asp:Button ID="ButtonServerLevelAlert" runat="server" Text="Alerts" OnClick="Open_ServerLevelAlert_rpt" />
                            </ItemTemplate>
                        </asp:TemplateField>
                    </Columns>
                </asp:GridView>
            </asp:Panel>
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
