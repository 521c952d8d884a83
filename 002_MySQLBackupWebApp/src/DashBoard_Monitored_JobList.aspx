<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.DashBoard_Monitored_JobList" MasterPageFile="~/SiteMaster.Master" Title="Monitored Jobs" %>
<%-- The job list: SQL Server monitoring jobs (usp_get_srvr_mntr_lst_status_for_dashboard), server-level audit jobs
     (usp_get_top_servers_Overall_dashboard 'AUDIT_JOB_LIST') and maintenance jobs (JobMaster, filtered by server) with
     their buttons (edit, info, schedule, execute now, delete ...). Timer1 refreshes the grids every minute,
     Timer_PageRefresh reloads the page every 30 minutes. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <asp:Timer ID="Timer_PageRefresh" runat="server" Interval="1800000" OnTick="Timer_PageRefresh_Tick" />
    <asp:Label ID="Label_Lic_Info_To_User" runat="server" />
    <asp:HiddenField ID="hidTAB" runat="server" />

    <h2>SQL Server Monitoring Jobs</h2>
    <asp:UpdatePanel ID="UpdatePanelGridViewAlertServer" runat="server">
        <ContentTemplate>
            <asp:GridView ID="GridViewServerHealth" runat="server" AutoGenerateColumns="true" EmptyDataText="No monitoring jobs."
                OnRowCommand="GridViewServerHealth_OnRowCommand" OnSelectedIndexChanged="GridViewServerHealth_SelectedIndexChanged">
                <Columns>
                    <asp:TemplateField>
                        <ItemTemplate>
                            <asp:LinkButton ID="LinkButtonDismissAlert" runat="server" Text="Dismiss alerts" CommandName="DismissAlert" CommandArgument='<%# Eval("JobID") %>' />
                            <asp:LinkButton ID="LinkButtonEditAlert" runat="server" Text="Edit" CommandName="EditAlert" CommandArgument='<%# Eval("JobID") %>' />
                            <asp:LinkButton ID="LinkButtonDeleteAlert" runat="server" Text="Delete" CommandName="DeleteAlert" CommandArgument='<%# Eval("JobID") %>' />
                            <asp:LinkButton ID="LinkButtonShowRpt" runat="server" Text="Report" CommandName="ShowRpt" CommandArgument='<%# Eval("JobID") %>' />
                        </ItemTemplate>
                    </asp:TemplateField>
                </Columns>
            </asp:GridView>
        </ContentTemplate>
    </asp:UpdatePanel>

    <h2>Server Audit Jobs</h2>
    <asp:UpdatePanel ID="UpdatePanel_AuditJobList" runat="server">
        <ContentTemplate>
            <asp:GridView ID="GridView_AudiJobList" runat="server" AutoGenerateColumns="true" EmptyDataText="No audit jobs."
                OnRowCommand="GridView_AudiJobList_RowCommand">
                <Columns>
                    <asp:TemplateField>
                        <ItemTemplate>
                            <asp:LinkButton ID="LinkButtonEditAuditJob" runat="server" Text="Edit" CommandName="EditAuditJob" CommandArgument='<%# Eval("JobID") %>' />
                            <asp:LinkButton ID="LinkButtonDeleteAudit" runat="server" Text="Delete" CommandName="DeleteAudit" CommandArgument='<%# Eval("JobID") %>' />
                        </ItemTemplate>
                    </asp:TemplateField>
                </Columns>
            </asp:GridView>
        </ContentTemplate>
    </asp:UpdatePanel>

    <h2>Maintenance Jobs</h2>
    <asp:Label ID="LabelExecNowJobStatus" runat="server" />
    Server
    <asp:DropDownList ID="DropDownList_ServersList" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownList_ServersList_SelectedIndexChanged" />
    <asp:UpdatePanel ID="UpdatePanel1" runat="server">
        <ContentTemplate>
            <asp:Timer ID="Timer1" runat="server" Interval="60000" OnTick="TimerRefreshDashboardGrid_Tick" />
            <asp:GridView ID="GridView1" runat="server" AutoGenerateColumns="false" AllowPaging="true" PageSize="20" EmptyDataText="No maintenance jobs."
                OnRowCommand="GridView1_OnRowCommand" OnPageIndexChanging="GridView1_PageIndexChanging" OnSelectedIndexChanged="GridView1_SelectedIndexChanged">
                <Columns>
                    <asp:BoundField DataField="JobName" HeaderText="Job" />
                    <asp:BoundField DataField="JobDescription" HeaderText="Description" />
                    <asp:BoundField DataField="JobType" HeaderText="Type" />
                    <asp:BoundField DataField="CreateDate" HeaderText="Created" />
                    <asp:BoundField DataField="LastRunDateTime" HeaderText="Last run" />
                    <asp:BoundField DataField="NextScheduled" HeaderText="Next run" />
                    <asp:BoundField DataField="JobRunningStatus" HeaderText="Status" />
                    <asp:TemplateField>
                        <ItemTemplate>
                            <asp:LinkButton ID="LinkButtonEditJob" runat="server" Text="Edit" CommandName="EditJob" CommandArgument='<%# Eval("JobID") + "," + Eval("JobType") %>' />
                            <asp:LinkButton ID="LinkButtonJobInfo" runat="server" Text="Info" CommandName="JobInfo" CommandArgument='<%# Eval("JobID") + "," + Eval("JobType") %>' />
                            <asp:LinkButton ID="LinkButtonSchedule" runat="server" Text="Schedule" CommandName="Schedule" CommandArgument='<%# Eval("JobID") %>' />
                            <asp:LinkButton ID="LinkButtonExecNow" runat="server" Text="Execute now" CommandName="ExecNow" CommandArgument='<%# Eval("JobID") + "," + Eval("JobType") + "," + Eval("JobName") %>' />
                            <asp:LinkButton ID="LinkButtonDeleteJob" runat="server" Text="Delete" CommandName="DeleteJob" CommandArgument='<%# Eval("JobID") %>' />
                        </ItemTemplate>
                    </asp:TemplateField>
                </Columns>
            </asp:GridView>
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
