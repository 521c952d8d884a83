<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.AnalyseSpecific_StProc_Popup" %>
<%-- Popup: trend of one stored procedure (usp_get_expensive_sp, SPECIFIC_SP_TREND_POPUP) for the grid row that the
     opener keeps in Session["GridView_SP_LVL_TREND_RPT"] (cells 0 database, 1 schema, 2 procedure). No page of the
     repository sets that key, so opened on its own the page shows an empty report. --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>Stored Procedure Trend</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <h3 id="SpecificWaitTypeName" runat="server"></h3>
        <rsweb:ReportViewer ID="ReportViewer_SpecificStProc_Trend" runat="server" Width="100%" />
    </form>
</body>
</html>
