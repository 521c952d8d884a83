<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.QueryDetail" %>
<%-- Detail of one statement of the wait analysis (QueryDetail.aspx?server=<ServerId>&hash=0x<16 hex>): its text
     (sqlp_wta_SqlText), the findings of its latest plan (sqlp_wta_QueryPlans, plan download) and its runtime
     statistics (sqlp_wta_QueryStats). --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>Query Detail</title>
</head>
<body>
    <form id="form1" runat="server">
        <h3>Query <asp:Literal ID="litHash" runat="server" /></h3>
        <pre><asp:Literal ID="litSql" runat="server" /></pre>

        <h4>Plan</h4>
        Plan hash: <asp:Literal ID="litPlanHash" runat="server" /><br />
        <asp:Literal ID="litFindings" runat="server" /><br />
        <asp:Label ID="litNoPlan" runat="server" Visible="false" Text="No plan XML captured for this statement." />
        <asp:Button ID="btnDownloadPlan" runat="server" Text="Download plan (.sqlplan)" Visible="false" OnClick="btnDownloadPlan_Click" />
        <asp:Panel ID="pnlMissingIndex" runat="server" Visible="false">
            Missing index:
            <pre><asp:Literal ID="litDdl" runat="server" /></pre>
        </asp:Panel>

        <h4>Runtime statistics (latest interval)</h4>
        <asp:Panel ID="pnlStats" runat="server" Visible="false">
            <table>
                <tr><th></th><th>Total</th><th>Per execution</th></tr>
                <tr><td>Executions</td><td><asp:Literal ID="litExecCount" runat="server" /></td><td></td></tr>
                <tr><td>Worker time (ms)</td><td><asp:Literal ID="litWorker" runat="server" /></td><td><asp:Literal ID="litAvgWorker" runat="server" /></td></tr>
                <tr><td>Elapsed time (ms)</td><td><asp:Literal ID="litElapsed" runat="server" /></td><td><asp:Literal ID="litAvgElapsed" runat="server" /></td></tr>
                <tr><td>Logical reads</td><td><asp:Literal ID="litReads" runat="server" /></td><td><asp:Literal ID="litAvgReads" runat="server" /></td></tr>
            </table>
        </asp:Panel>
        <asp:Label ID="litNoStats" runat="server" Visible="false" Text="No runtime statistics captured for this statement." />
    </form>
</body>
</html>
