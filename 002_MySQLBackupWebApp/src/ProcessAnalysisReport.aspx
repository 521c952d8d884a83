<%@ Page Language="C#" AutoEventWireup="true" Inherits="ProcessAnalysisReport" MasterPageFile="~/SiteMaster.Master" Title="Process Analysis" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <script type="text/javascript">
        function openProcessTrend(processName, serverGuid, serverName, startDate, endDate) {
            window.open('ProcessTrendModal.aspx?process=' + encodeURIComponent(processName) + '&server=' + encodeURIComponent(serverGuid) +
                '&name=' + encodeURIComponent(serverName) + '&start=' + encodeURIComponent(startDate) + '&end=' + encodeURIComponent(endDate),
                'ProcessTrend', 'width=900,height=600,resizable=yes,scrollbars=yes');
        }
    </script>
    <h2>Process Analysis</h2>
    <div id="divLoading" style="display:none">Loading...</div>
    <div id="divError" style="display:none;color:red"></div>
    Period
    <asp:DropDownList ID="ddlDateRange" runat="server">
        <asp:ListItem Value="1" Text="Last 24 hours" />
        <asp:ListItem Value="7" Text="Last 7 days" />
        <asp:ListItem Value="30" Text="Last 30 days" />
        <asp:ListItem Value="0" Text="Custom" />
    </asp:DropDownList>
    From <asp:TextBox ID="txtStartDate" runat="server" />
    To <asp:TextBox ID="txtEndDate" runat="server" />
    Top servers
    <asp:DropDownList ID="ddlTopServers" runat="server">
        <asp:ListItem Value="5" Text="5" />
        <asp:ListItem Value="10" Text="10" />
        <asp:ListItem Value="20" Text="20" />
    </asp:DropDownList>
    Top processes
    <asp:DropDownList ID="ddlTopProcesses" runat="server">
        <asp:ListItem Value="5" Text="5" />
        <asp:ListItem Value="10" Text="10" />
        <asp:ListItem Value="20" Text="20" />
    </asp:DropDownList>
    Server
    <asp:DropDownList ID="ddlServer" runat="server" />
    <asp:Button ID="btnApplyFilter" runat="server" Text="Apply" OnClick="BtnApplyFilter_Click" />
    <p>Servers: <span id="lblServerCount">0</span> | Processes: <span id="lblProcessCount">0</span> | Last sample: <span id="lblLastUpdated">-</span></p>
    <h3>By CPU</h3>
    <asp:GridView ID="gvCPUAnalysis" runat="server" AutoGenerateColumns="false" DataKeyNames="ServerGuid" EmptyDataText="No process data found.">
        <Columns>
            <asp:TemplateField>
                <ItemTemplate><asp:Button ID="btnDetail" runat="server" Text="Details" OnClick="BtnCPUPopup_Click" /></ItemTemplate>
            </asp:TemplateField>
            <asp:BoundField DataField="ServerName" HeaderText="Server" />
            <asp:BoundField DataField="DNSHostName" HeaderText="DNS Host Name" />
            <asp:BoundField DataField="ProcessName" HeaderText="Process" />
            <asp:BoundField DataField="Avg_CPU_Percent" HeaderText="Avg CPU %" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Max_CPU_Percent" HeaderText="Max CPU %" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Avg_Memory_Percent" HeaderText="Avg Memory %" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Max_Memory_Percent" HeaderText="Max Memory %" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Total_Network_MB" HeaderText="Network MB" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Sample_Count" HeaderText="Samples" />
        </Columns>
    </asp:GridView>
    <h3>By Network</h3>
    <asp:GridView ID="gvNetworkAnalysis" runat="server" AutoGenerateColumns="false" DataKeyNames="ServerGuid" OnRowDataBound="gvNetworkAnalysis_RowDataBound" EmptyDataText="No process data found.">
        <Columns>
            <asp:TemplateField>
                <ItemTemplate><asp:Button ID="btnDetail" runat="server" Text="Details" OnClick="BtnNetworkPopup_Click" /></ItemTemplate>
            </asp:TemplateField>
            <asp:BoundField DataField="ServerName" HeaderText="Server" />
            <asp:BoundField DataField="DNSHostName" HeaderText="DNS Host Name" />
            <asp:BoundField DataField="ProcessName" HeaderText="Process" />
            <asp:BoundField DataField="Avg_CPU_Percent" HeaderText="Avg CPU %" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Max_CPU_Percent" HeaderText="Max CPU %" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Avg_Memory_Percent" HeaderText="Avg Memory %" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Max_Memory_Percent" HeaderText="Max Memory %" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Total_Network_MB" HeaderText="Network MB" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Sample_Count" HeaderText="Samples" />
        </Columns>
    </asp:GridView>
    <h3>By Memory</h3>
    <asp:GridView ID="gvMemoryAnalysis" runat="server" AutoGenerateColumns="false" DataKeyNames="ServerGuid" OnRowDataBound="gvMemoryAnalysis_RowDataBound" EmptyDataText="No process data found.">
        <Columns>
            <asp:TemplateField>
                <ItemTemplate><asp:Button ID="btnDetail" runat="server" Text="Details" OnClick="BtnMemoryPopup_Click" /></ItemTemplate>
            </asp:TemplateField>
            <asp:BoundField DataField="ServerName" HeaderText="Server" />
            <asp:BoundField DataField="DNSHostName" HeaderText="DNS Host Name" />
            <asp:BoundField DataField="ProcessName" HeaderText="Process" />
            <asp:BoundField DataField="Avg_CPU_Percent" HeaderText="Avg CPU %" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Max_CPU_Percent" HeaderText="Max CPU %" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Avg_Memory_Percent" HeaderText="Avg Memory %" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Max_Memory_Percent" HeaderText="Max Memory %" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Total_Network_MB" HeaderText="Network MB" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="Sample_Count" HeaderText="Samples" />
        </Columns>
    </asp:GridView>
</asp:Content>
