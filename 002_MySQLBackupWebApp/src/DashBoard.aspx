<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.DashBoard" MasterPageFile="~/SiteMaster.Master" Title="Dashboard" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <%-- Timer1 refreshes the CPU chart, the alert list and the deadlock grid; Timer_PageRefresh refreshes every panel. --%>
    <asp:Timer ID="Timer1" runat="server" Interval="60000" OnTick="TimerRefreshDashboardGrid_Tick" />
    <asp:Timer ID="Timer_PageRefresh" runat="server" Interval="300000" OnTick="Timer_PageRefresh_Tick" />
    <asp:HiddenField ID="hidTAB" runat="server" />
    <h2>Dashboard</h2>
    <asp:Label ID="Label_Lic_Info_To_User" runat="server" ForeColor="Red" />
    <asp:Label ID="LabelExecNowJobStatus" runat="server" />
    <p><asp:Button ID="btn_View_Edt_Mntr_Job" runat="server" Text="View / Edit Monitoring Jobs" OnClick="btn_View_Edt_Mntr_Job_Click" /></p>

    <h3>CPU usage of all servers
        <asp:ImageButton ID="ImageButtonOpenServerReport" runat="server" AlternateText="Server health" OnClick="ImageButtonOpenServerReport_Click" /></h3>
    <rsweb:ReportViewer ID="ReportViewer_Dashboard_Srvr_Overall_CPU_Usage" runat="server" />

    <h3>Alerts since yesterday
        <asp:ImageButton ID="ImageButton_AlertHistoryListPage" runat="server" AlternateText="Alert history" OnClick="ImageButtonAlerNotificationPageOpen_Click" /></h3>
    <%-- Cells 0 (category), 2 (remedy) and 3 (root cause) are read by AnalyseSpecific_Alerts_AllServer_Popup. --%>
    <asp:GridView ID="GridView_Alert_List" runat="server" AutoGenerateColumns="false" OnRowDataBound="GridView_Alert_popup_details_RowDataBound">
        <Columns>
            <asp:BoundField DataField="Alert_Category" HeaderText="Alert" />
            <asp:BoundField DataField="Alert_Count" HeaderText="Count" />
            <asp:BoundField DataField="Remedy" HeaderText="Remedy" />
            <asp:BoundField DataField="Root_Cause" HeaderText="Root cause" />
            <asp:BoundField DataField="Server_Count" HeaderText="Servers" />
            <asp:BoundField DataField="Last_Alert_DateTime" HeaderText="Last alert" />
            <asp:TemplateField>
                <ItemTemplate><asp:Button ID="btnAlertDetails" runat="server" Text="Details" OnClick="Open_ServerLevelAlert_rpt" /></ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>

    <h3>Windows server alerts</h3>
    <asp:GridView ID="GridView_Alert_Summary" runat="server" AutoGenerateColumns="false" DataSourceID="SqlDataSource_Alert_Summary"
        OnRowCommand="GridView_Alert_Summary_RowCommand" EmptyDataText="No open Windows server alerts.">
        <Columns>
            <asp:BoundField DataField="Warning_Or_Critical" HeaderText="Severity" />
            <asp:BoundField DataField="ThresholdCategoryName" HeaderText="Category" />
            <asp:BoundField DataField="Alert_Count" HeaderText="Count" />
            <asp:TemplateField>
                <ItemTemplate>
                    <asp:LinkButton ID="lnkViewDetails" runat="server" Text="View" CommandName="ViewDetails" />
                    <asp:LinkButton ID="lnkDismiss" runat="server" Text="Dismiss" CommandName="DismissAlert"
                        CommandArgument='<%# Eval("Warning_Or_Critical") + "|" + Eval("ThresholdCategoryName") %>' />
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
    <asp:SqlDataSource ID="SqlDataSource_Alert_Summary" runat="server" ConnectionString="<%$ ConnectionStrings:SQLPlanner_Compact_DB %>"
        SelectCommand="SELECT [Warning_Or_Critical], [ThresholdCategoryName], COUNT(*) AS [Alert_Count] FROM [Alert_Session_Data_Found_Warning_Critical] WHERE ISNULL([Dismiss], 0) = 0 GROUP BY [Warning_Or_Critical], [ThresholdCategoryName] ORDER BY [Warning_Or_Critical], [ThresholdCategoryName]" />

    <h3>Disk space
        <asp:ImageButton ID="ImageButtonEnlargeDiskRpt" runat="server" AlternateText="All disks" OnClick="ImageButtonEnlargeDiskRpt_Click" /></h3>
    <asp:GridView ID="GridViewDiskSpaceAnalyze" runat="server" AutoGenerateColumns="true" AllowPaging="true" PageSize="10"
        OnPageIndexChanging="GridViewDiskSpace_PageIndexChanging" OnRowDataBound="GridViewDiskSpaceAnalyze_RowDataBound" />

    <h3>Failed SQL Agent jobs
        <asp:ImageButton ID="ImageButtonAgentJobPage" runat="server" AlternateText="Agent job report" OnClick="ImageButtonEnlargeAgentJobRpt_Click" /></h3>
    <%-- Columns 6 and 7 are hidden by the code after binding. --%>
    <asp:GridView ID="GridViewAgentJobStatus" runat="server" AutoGenerateColumns="false" OnRowDataBound="GridViewAgentJobStatus_RowDataBound">
        <Columns>
            <asp:BoundField DataField="ServerAddress" HeaderText="Server" />
            <asp:BoundField DataField="Agent_Job_Name" HeaderText="Agent job" />
            <asp:BoundField DataField="Last_Run_DateTime" HeaderText="Last run" />
            <asp:BoundField DataField="Status" HeaderText="Status" />
            <asp:BoundField DataField="Failed_Count" HeaderText="Failures" />
            <asp:BoundField DataField="Message" HeaderText="Message" />
            <asp:BoundField DataField="JobID" HeaderText="JobID" />
            <asp:BoundField DataField="Run_Status" HeaderText="Run_Status" />
            <asp:TemplateField>
                <ItemTemplate><asp:Button ID="btnAgentJobDetails" runat="server" Text="Details" OnClick="Openrpt_AgentJobDetails_rpt" /></ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>

    <h3>Deadlocks and blocking since yesterday</h3>
    <%-- Column 0 is hidden by the code after binding. --%>
    <asp:GridView ID="GridView_DDLK_BLK" runat="server" AutoGenerateColumns="false">
        <Columns>
            <asp:BoundField DataField="JobID" HeaderText="JobID" />
            <asp:BoundField DataField="ServerAddress" HeaderText="Server" />
            <asp:BoundField DataField="Deadlock_Count" HeaderText="Deadlocks" />
            <asp:BoundField DataField="Blocking_Count" HeaderText="Blocked sessions" />
            <asp:BoundField DataField="Last_Event_DateTime" HeaderText="Last event" />
        </Columns>
    </asp:GridView>

    <h3>Queries by CPU time since yesterday</h3>
    <asp:Panel ID="Panel_CPU_QRY_Range_Stat" runat="server">
        <asp:GridView ID="gvQRY_CPU_Parent_GRP" runat="server" AutoGenerateColumns="false" DataKeyNames="RangeID" OnRowDataBound="gvQRY_CPU_Parent_GRP_RowDataBound">
            <Columns>
                <asp:BoundField DataField="CPU_Time_Range" HeaderText="CPU time" />
                <asp:BoundField DataField="Query_Count" HeaderText="Queries" />
                <asp:BoundField DataField="Server_Count" HeaderText="Servers" />
                <asp:TemplateField HeaderText="By server and database">
                    <ItemTemplate>
                        <%-- Columns 0-2 are hidden by the code; cells 0, 1 and 4 go to AnalyseLongQueries. --%>
                        <asp:GridView ID="GridViewQRY_BY_CPY_BY_Sel_Range" runat="server" AutoGenerateColumns="false">
                            <Columns>
                                <asp:BoundField DataField="RangeID" HeaderText="RangeID" />
                                <asp:BoundField DataField="JobID" HeaderText="JobID" />
                                <asp:BoundField DataField="CPU_Time_Range" HeaderText="CPU time" />
                                <asp:BoundField DataField="ServerAddress" HeaderText="Server" />
                                <asp:BoundField DataField="DBName" HeaderText="Database" />
                                <asp:BoundField DataField="Query_Count" HeaderText="Queries" />
                                <asp:TemplateField>
                                    <ItemTemplate><asp:Button ID="btn_QryRangeDetailed_Report" runat="server" Text="Queries" OnClick="btn_QryRangeDetailed_Report_Click" /></ItemTemplate>
                                </asp:TemplateField>
                            </Columns>
                        </asp:GridView>
                    </ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
    </asp:Panel>
</asp:Content>
