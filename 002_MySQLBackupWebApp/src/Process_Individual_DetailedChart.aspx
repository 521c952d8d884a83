<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Process_Individual_DetailedChart" %>
<%-- Popup opened from the process grids of AlertDetailsReport and ProcessAnalysisReport; the code sets the title. --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>Process Resource Usage</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <h3>Process resource usage</h3>
        <rsweb:ReportViewer ID="ReportViewer_get_process_Resource_Usage" runat="server" />
    </form>
</body>
</html>
