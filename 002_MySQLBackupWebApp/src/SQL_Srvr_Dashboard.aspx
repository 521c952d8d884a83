<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.SQL_Srvr_Dashboard" MasterPageFile="~/SiteMaster.Master" Title="SQL Server Dashboard" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <script type="text/javascript">
        // Asks the page method GetCpuUsageTrend for a server's CPU samples of the last 24 hours and lists them.
        function showCpuTrend(jobId, target) {
            var xhr = new XMLHttpRequest();
            xhr.open('POST', 'SQL_Srvr_Dashboard.aspx/GetCpuUsageTrend', true);
            xhr.setRequestHeader('Content-Type', 'application/json; charset=utf-8');
            xhr.onload = function () {
                var el = document.getElementById(target);
                if (xhr.status !== 200) { el.textContent = 'CPU trend not available.'; return; }
                var points = JSON.parse(xhr.responseText).d || [];
                el.textContent = points.length === 0 ? 'No CPU samples in the last 24 hours.'
                    : points.map(function (p) { return p.EventTime + ': ' + p.TotalCpu + '%'; }).join(' | ');
            };
            xhr.send(JSON.stringify({ jobId: jobId }));
            return false;
        }
    </script>
    <h2>SQL Server Dashboard</h2>
    <asp:Repeater ID="rptServers" runat="server" OnItemDataBound="rptServers_ItemDataBound">
        <ItemTemplate>
            <div class='<%# GetCardCssClass(Eval("Severity")) %>'>
                <h3><%# Server.HtmlEncode(Convert.ToString(Eval("ServerAddress"))) %>
                    <span class='<%# GetSeverityBadgeClass(Eval("Severity")) %>'><%# Eval("Severity") %></span></h3>
                <asp:Repeater ID="rptIssues" runat="server">
                    <HeaderTemplate><ul></HeaderTemplate>
                    <ItemTemplate>
                        <li class='<%# GetIssueCssClass(Eval("Color")) %>'><b><%# Server.HtmlEncode(Convert.ToString(Eval("ThresholdCategoryName"))) %></b>:
                            <%# Server.HtmlEncode(Convert.ToString(Eval("Comment"))) %></li>
                    </ItemTemplate>
                    <FooterTemplate></ul></FooterTemplate>
                </asp:Repeater>
                <asp:Panel ID="pnlNoIssues" runat="server">No open alerts.</asp:Panel>
                <a href="#" onclick="return showCpuTrend('<%# Eval("JobId") %>', 'cpu_<%# Eval("JobId") %>');">CPU trend</a>
                <div id='cpu_<%# Eval("JobId") %>'></div>
            </div>
        </ItemTemplate>
    </asp:Repeater>
</asp:Content>
