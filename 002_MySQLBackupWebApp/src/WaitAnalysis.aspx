<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.WaitAnalysis" MasterPageFile="~/SiteMaster.Master" Title="Wait Analysis" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Wait analysis</h2>
    <asp:UpdatePanel ID="upFilter" runat="server" UpdateMode="Conditional">
        <ContentTemplate>
            Server <asp:DropDownList ID="ddlServer" runat="server" AutoPostBack="true" OnSelectedIndexChanged="Filter_Changed" />
            Timeframe
            <asp:DropDownList ID="ddlTimeframe" runat="server" AutoPostBack="true" OnSelectedIndexChanged="Filter_Changed">
                <asp:ListItem Value="1h" Text="Last hour" />
                <asp:ListItem Value="24h" Text="Last 24 hours" Selected="True" />
                <asp:ListItem Value="3d" Text="Last 3 days" />
                <asp:ListItem Value="7d" Text="Last 7 days" />
                <asp:ListItem Value="15d" Text="Last 15 days" />
                <asp:ListItem Value="30d" Text="Last 30 days" />
                <asp:ListItem Value="60d" Text="Last 60 days" />
                <asp:ListItem Value="90d" Text="Last 90 days" />
            </asp:DropDownList>
        </ContentTemplate>
    </asp:UpdatePanel>
    <asp:UpdateProgress ID="prog" runat="server"><ProgressTemplate>Loading...</ProgressTemplate></asp:UpdateProgress>
    <asp:UpdatePanel ID="upData" runat="server">
        <ContentTemplate>
            <asp:Panel ID="pnlDrill" runat="server" Visible="false">
                Drill down: <asp:Literal ID="litRange" runat="server" />
                <asp:LinkButton ID="lnkReset" runat="server" Text="Back to the whole timeframe" OnClick="lnkReset_Click" />
            </asp:Panel>
            <%-- The chart script reads these fields and posts a bar click, a legend click or a server pick through the hidden buttons. --%>
            <asp:HiddenField ID="hfChartData" runat="server" />
            <asp:HiddenField ID="hfBucketStarts" runat="server" />
            <asp:HiddenField ID="hfDrillIndex" runat="server" />
            <asp:HiddenField ID="hfExcluded" runat="server" />
            <asp:HiddenField ID="hfPickServer" runat="server" />
            <span style="display:none">
                <asp:Button ID="btnDrill" runat="server" OnClick="btnDrill_Click" />
                <asp:Button ID="btnToggleCat" runat="server" OnClick="btnToggleCat_Click" />
                <asp:Button ID="btnPickServer" runat="server" OnClick="btnPickServer_Click" />
            </span>
            <div style="height:300px"><canvas id="waitChart"></canvas></div>
            <%-- Column 0 (server) is shown by the code in the All Servers overview only; one server's rows have no ServerName,
                 and Mono's GridView binds hidden columns too, so the column reads it only where it is. --%>
            <asp:GridView ID="gvTop" runat="server" AutoGenerateColumns="false" AllowPaging="true" PageSize="10"
                OnPageIndexChanging="gvTop_PageIndexChanging" OnDataBound="gvTop_DataBound" EmptyDataText="No waits in this window.">
                <Columns>
                    <asp:TemplateField HeaderText="Server">
                        <ItemTemplate><%# ((System.Data.DataRowView)Container.DataItem).Row.Table.Columns.Contains("ServerName") ? Eval("ServerName") : "" %></ItemTemplate>
                    </asp:TemplateField>
                    <asp:TemplateField HeaderText="Query">
                        <ItemTemplate><a href='<%# DetailUrl(Eval("SidVal"), Eval("SqlHashHex")) %>'><%# Server.HtmlEncode(TrimSql(Eval("SqlText"))) %></a></ItemTemplate>
                    </asp:TemplateField>
                    <asp:BoundField DataField="WaitType" HeaderText="Wait type" />
                    <asp:BoundField DataField="Category" HeaderText="Category" />
                    <asp:TemplateField HeaderText="Wait time">
                        <ItemTemplate><%# FormatWait(Eval("TotalWaitMs")) %></ItemTemplate>
                    </asp:TemplateField>
                    <asp:BoundField DataField="Pct" HeaderText="%" />
                    <asp:BoundField DataField="ExecCount" HeaderText="Executions" />
                    <asp:TemplateField HeaderText="Plan findings">
                        <ItemTemplate><%# FindingsBadges(Eval("Findings")) %></ItemTemplate>
                    </asp:TemplateField>
                </Columns>
            </asp:GridView>
        </ContentTemplate>
    </asp:UpdatePanel>
    <script type="text/javascript" src="https://cdn.jsdelivr.net/npm/chart.js@3"></script>
    <script type="text/javascript">
        // Stacked bars from hfChartData (drawn again after each partial postback). A bar click drills down (or, in the
        // All Servers overview, scopes to that server); a legend click hides a category and reloads the top queries.
        function waField(id) { return document.getElementById(id); }
        function waDraw() {
            var f = waField('<%= hfChartData.ClientID %>');
            if (!f || !window.Chart) return;
            var d = JSON.parse(f.value || '{"labels":[],"datasets":[]}');
            if (window.waChart) window.waChart.destroy();
            window.waChart = new Chart(waField('waitChart'), {
                type: 'bar',
                data: { labels: d.labels, datasets: d.datasets },
                options: {
                    maintainAspectRatio: false,
                    scales: { x: { stacked: true }, y: { stacked: true, title: { display: true, text: d.unit || 'ms' } } },
                    onClick: function (evt, els) {
                        if (!els.length) return;
                        var series = d.datasets[els[0].datasetIndex].label;
                        if (d.mode === 'servers' && d.serverMap && d.serverMap[series]) {
                            waField('<%= hfPickServer.ClientID %>').value = d.serverMap[series];
                            waField('<%= btnPickServer.ClientID %>').click();
                        } else {
                            waField('<%= hfDrillIndex.ClientID %>').value = els[0].index;
                            waField('<%= btnDrill.ClientID %>').click();
                        }
                    },
                    plugins: {
                        legend: {
                            onClick: function (evt, item) {
                                if (d.mode === 'servers') return;
                                d.datasets[item.datasetIndex].hidden = !d.datasets[item.datasetIndex].hidden;
                                waField('<%= hfExcluded.ClientID %>').value = d.datasets.filter(function (s) { return s.hidden; })
                                    .map(function (s) { return s.label; }).join('|');
                                waField('<%= btnToggleCat.ClientID %>').click();
                            }
                        }
                    }
                }
            });
        }
        Sys.WebForms.PageRequestManager.getInstance().add_endRequest(waDraw);
        waDraw();
    </script>
</asp:Content>
