<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.WaitDurationReportByWaitType" %>
<%-- Popup: one wait type of one database (the grid row kept in Session["GridView_OVERALL_WAIT_DB_LVL"], cells 0 database,
     1 wait type; period and server in the *_WaitPopupRpt keys): hourly trend and per-application report
     (usp_wait_analysis_data) and the query/thread-level grid with Excel export. --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>Wait Duration by Wait Type</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <h3 id="SpecificWaitTypeName" runat="server"></h3>
        <rsweb:ReportViewer ID="ReportViewer_Hourly_WaitDuration" runat="server" Width="100%" />
        <asp:Button ID="ButtonExport_Excel" runat="server" Text="Export to Excel" OnClick="ButtonExport_Excel_Click" />
        <asp:GridView ID="GridView_Waits_Qry_ThreadWise" runat="server" AutoGenerateColumns="true" AllowPaging="true" PageSize="25"
            OnPageIndexChanging="GridView_Waits_Qry_ThreadWise_PageIndexChanging" />
    </form>
</body>
</html>
