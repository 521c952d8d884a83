<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.AlertDetailsReport" MasterPageFile="~/SiteMaster.Master" Title="Windows Server Alert Details" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <%-- The uptime chart script the code registers draws with Chart.js (v3) on the canvas uptimeChart. --%>
    <script type="text/javascript" src="https://cdn.jsdelivr.net/npm/chart.js@3"></script>
    <h2>Windows server alert details <asp:Label ID="lblAlertCategory" runat="server" /></h2>
    <asp:Label ID="lblErrorMessage" runat="server" ForeColor="Red" Visible="false" />
    <asp:Label ID="lblSuccessMessage" runat="server" ForeColor="Green" Visible="false" />
    <asp:Label ID="lblInfoMessage" runat="server" Visible="false" />
    <p>
        Server <asp:DropDownList ID="ddlServerFilter" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlServerFilter_SelectedIndexChanged" />
        Period
        <asp:DropDownList ID="ddlTimeRange" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlTimeRange_SelectedIndexChanged">
            <asp:ListItem Value="1" Text="Last hour" />
            <asp:ListItem Value="6" Text="Last 6 hours" />
            <asp:ListItem Value="12" Text="Last 12 hours" />
            <asp:ListItem Value="24" Text="Last 24 hours" Selected="True" />
            <asp:ListItem Value="72" Text="Last 3 days" />
            <asp:ListItem Value="168" Text="Last 7 days" />
            <asp:ListItem Value="720" Text="Last 30 days" />
            <asp:ListItem Value="CUSTOM" Text="Custom" />
        </asp:DropDownList>
        <asp:Button ID="btnGoBack" runat="server" Text="Back" OnClick="btnGoBack_Click" />
    </p>
    <div id="divCustomFrom" runat="server" visible="false">From <asp:TextBox ID="txtFromDate" runat="server" TextMode="Date" /></div>
    <div id="divCustomTo" runat="server" visible="false">To <asp:TextBox ID="txtToDate" runat="server" TextMode="Date" /></div>
    <div id="divApply" runat="server" visible="false"><asp:Button ID="btnApplyCustom" runat="server" Text="Apply" OnClick="btnApplyCustom_Click" /></div>

    <h3>Uptime</h3>
    <asp:Label ID="lblUptimeLabel" runat="server" Text="Uptime:" /> <asp:Label ID="lblUptimePercent" runat="server" />
    <asp:Label ID="lblDowntimeLabel" runat="server" Text="Downtime:" /> <asp:Label ID="lblDowntimePercent" runat="server" />
    <asp:Label ID="lblDownMinutesLabel" runat="server" Text="Down:" /> <asp:Label ID="lblDownMinutes" runat="server" />
    <asp:Button ID="btnShowUptimeDetails" runat="server" Text="Downtime details" OnClick="btnShowUptimeDetailsClick" />
    <div class="uptime-chart-container"><canvas id="uptimeChart"></canvas></div>
    <%-- Shown by the script btnShowUptimeDetailsClick registers. --%>
    <div id="uptimeDetailsModal" style="display:none">
        <asp:GridView ID="gvUptimeDetails" runat="server" AutoGenerateColumns="true" />
        <asp:Label ID="lblNoUptimeData" runat="server" Text="No downtime found." Visible="false" />
        <button type="button" onclick="document.getElementById('uptimeDetailsModal').style.display='none';">Close</button>
    </div>

    <h3>Affected servers</h3>
    <asp:GridView ID="GridView_Affected_Servers" runat="server" AutoGenerateColumns="false" EmptyDataText="No alerts in this period.">
        <Columns>
            <asp:BoundField DataField="ServerName" HeaderText="Server" />
            <asp:BoundField DataField="ThresholdCategoryName" HeaderText="Category" />
            <asp:BoundField DataField="Warning_Or_Critical" HeaderText="Severity" />
        </Columns>
    </asp:GridView>

    <h3>Open alerts</h3>
    <asp:GridView ID="GridView_Alert_Details" runat="server" AutoGenerateColumns="false" DataSourceID="SqlDataSource_Alert_Details"
        OnRowCommand="GridView_Alert_Details_RowCommand" EmptyDataText="No open alerts.">
        <Columns>
            <asp:BoundField DataField="ServerName" HeaderText="Server" />
            <asp:BoundField DataField="ThresholdCategoryName" HeaderText="Category" />
            <asp:BoundField DataField="Warning_Or_Critical" HeaderText="Severity" />
            <asp:BoundField DataField="EventDateServer_FromTime" HeaderText="From" />
            <asp:BoundField DataField="EventDateServer_EndTime" HeaderText="To" />
            <asp:BoundField DataField="Max_Value" HeaderText="Max value" />
            <asp:TemplateField>
                <ItemTemplate>
                    <asp:LinkButton ID="lnkDismiss" runat="server" Text="Dismiss" CommandName="DismissAlert"
                        CommandArgument='<%# Eval("ServerGuid") + "|" + Eval("EventDateServer_EndTime", "{0:yyyy-MM-dd HH:mm:ss.fff}") %>' />
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
    <asp:SqlDataSource ID="SqlDataSource_Alert_Details" runat="server" ConnectionString="<%$ ConnectionStrings:SQLPlanner_Compact_DB %>"
        SelectCommand="SELECT TOP 200 a.[ServerGuid], ISNULL(s.[Name], a.[ServerGuid]) AS [ServerName], a.[ThresholdCategoryName], a.[Warning_Or_Critical], a.[EventDateServer_FromTime], a.[EventDateServer_EndTime], a.[Max_Value] FROM [Alert_Session_Data_Found_Warning_Critical] a LEFT JOIN [MonitoredServers] s ON s.[ServerGuid] = a.[ServerGuid] WHERE ISNULL(a.[Dismiss], 0) = 0 AND (@ServerGuid = 'ALL' OR a.[ServerGuid] = @ServerGuid) ORDER BY a.[EventDateServer_EndTime] DESC">
        <SelectParameters>
            <asp:ControlParameter Name="ServerGuid" ControlID="ddlServerFilter" PropertyName="SelectedValue" DefaultValue="ALL" Type="String" />
        </SelectParameters>
    </asp:SqlDataSource>

    <h3>Top processes by CPU</h3>
    <%-- Cells 1 (server) and 3 (process) are read by Process_Individual_DetailedChart. --%>
    <asp:GridView ID="gvCPUAnalysis" runat="server" AutoGenerateColumns="false" EmptyDataText="No process data found.">
        <Columns>
            <asp:TemplateField>
                <ItemTemplate>
                    <asp:Button ID="BtnCPUPopup" runat="server" Text="CPU" OnClick="BtnCPUPopup_Click" />
                    <asp:Button ID="BtnNetworkPopup" runat="server" Text="Network" OnClick="BtnNetworkPopup_Click" />
                </ItemTemplate>
            </asp:TemplateField>
            <asp:BoundField DataField="ServerName" HeaderText="Server" />
            <asp:BoundField DataField="DNSHostName" HeaderText="DNS Host Name" />
            <asp:BoundField DataField="ProcessName" HeaderText="Process" />
            <asp:BoundField DataField="Avg_CPU_Percent" HeaderText="Avg CPU %" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Max_CPU_Percent" HeaderText="Max CPU %" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Total_Network_MB" HeaderText="Network MB" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Sample_Count" HeaderText="Samples" />
        </Columns>
    </asp:GridView>
    <h3>Top processes by memory</h3>
    <asp:GridView ID="gvMemoryAnalysis" runat="server" AutoGenerateColumns="false" EmptyDataText="No process data found.">
        <Columns>
            <asp:TemplateField>
                <ItemTemplate><asp:Button ID="BtnMemoryPopup" runat="server" Text="Memory" OnClick="BtnMemoryPopup_Click" /></ItemTemplate>
            </asp:TemplateField>
            <asp:BoundField DataField="ServerName" HeaderText="Server" />
            <asp:BoundField DataField="DNSHostName" HeaderText="DNS Host Name" />
            <asp:BoundField DataField="ProcessName" HeaderText="Process" />
            <asp:BoundField DataField="Avg_Memory_Percent" HeaderText="Avg Memory %" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Max_Memory_Percent" HeaderText="Max Memory %" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Sample_Count" HeaderText="Samples" />
        </Columns>
    </asp:GridView>

    <h3>IIS application pools and sites down</h3>
    <asp:GridView ID="GridView_IIS_Service_Down" runat="server" AutoGenerateColumns="false"
        OnRowCommand="GridView_IIS_Service_Down_RowCommand" OnRowDataBound="GridView_IIS_Service_Down_RowDataBound">
        <Columns>
            <asp:BoundField DataField="ServerName" HeaderText="Server" />
            <asp:BoundField DataField="Name" HeaderText="Name" />
            <asp:BoundField DataField="Category" HeaderText="Type" />
            <asp:BoundField DataField="Down_Count" HeaderText="Samples down" />
            <asp:BoundField DataField="Last_Seen" HeaderText="Last seen" />
            <asp:BoundField DataField="ErrorInfo" HeaderText="Error" />
            <asp:TemplateField>
                <ItemTemplate>
                    <asp:LinkButton ID="lnkIISDetails" runat="server" Text="Details" CommandName="ViewDetailsIIS"
                        CommandArgument='<%# Eval("ServerGuid") + "|" + Eval("Name") + "|" + Eval("Category") %>' />
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
    <asp:Label ID="lblNoIISData" runat="server" Text="No IIS application pool or site was down." Visible="false" />

    <h3>Windows services down</h3>
    <asp:GridView ID="GridView_Service_Down" runat="server" AutoGenerateColumns="false"
        OnRowCommand="GridView_Service_Down_RowCommand" OnRowDataBound="GridView_Service_Down_RowDataBound">
        <Columns>
            <asp:BoundField DataField="ServerName" HeaderText="Server" />
            <asp:BoundField DataField="ServiceName" HeaderText="Service" />
            <asp:BoundField DataField="DisplayName" HeaderText="Display name" />
            <asp:BoundField DataField="Down_Count" HeaderText="Samples down" />
            <asp:BoundField DataField="Last_Seen" HeaderText="Last seen" />
            <asp:BoundField DataField="ErrorInfo" HeaderText="Error" />
            <asp:TemplateField>
                <ItemTemplate>
                    <asp:LinkButton ID="lnkServiceDetails" runat="server" Text="Details" CommandName="ViewDetailsService"
                        CommandArgument='<%# Eval("ServerGuid") + "|" + Eval("ServiceName") %>' />
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
    <asp:Label ID="lblNoServiceData" runat="server" Text="No Windows service was down." Visible="false" />

    <h3>Disk storage</h3>
    <asp:GridView ID="gvDiskStorage" runat="server" AutoGenerateColumns="false" EmptyDataText="No disk samples in this period.">
        <Columns>
            <asp:BoundField DataField="ServerName" HeaderText="Server" />
            <asp:BoundField DataField="DiskDriveName" HeaderText="Disk" />
            <asp:BoundField DataField="FullSizeGB" HeaderText="Size GB" DataFormatString="{0:N1}" />
            <asp:BoundField DataField="UsedSpaceGB" HeaderText="Used GB" DataFormatString="{0:N1}" />
            <asp:BoundField DataField="FreeSpaceGB" HeaderText="Free GB" DataFormatString="{0:N1}" />
            <asp:TemplateField HeaderText="Used">
                <ItemTemplate><div style="width:200px"><span style='<%# GetUsageBarStyleWithColor(Eval("UsedSpaceGB"), Eval("FullSizeGB")) %>'></span></div></ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>

    <h3>CPU, memory, network and disk IO trend</h3>
    <rsweb:ReportViewer ID="ReportViewer_Server_AlertTrendReport" runat="server" />
</asp:Content>
