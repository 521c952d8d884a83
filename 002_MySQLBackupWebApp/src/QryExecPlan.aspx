<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.QryExecPlan" %>
<%-- Downloads the stored execution plan of one expensive-query row (Alert_LongRunningQuery_Monitoring_ExEv) as
     Query_Exec_Plan.sqlplan. Opened from the AnalyseLongQueries grid with _database_name, plan_handle and the three
     *_Found flags in the query string; the server is Session["Srvr_JobID"]. --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>Query Execution Plan</title>
</head>
<body>
    <form id="form1" runat="server">
        <%-- The code reports errors through ScriptManager.RegisterClientScriptBlock. --%>
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <h3>Query Execution Plan</h3>
        <asp:Label ID="Label_DB" runat="server" /><br />
        Plan handle: <asp:Label ID="Label_Plan_Handle" runat="server" /><br />
        <asp:Label ID="lblInfo" runat="server" />
    </form>
</body>
</html>
