<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Azure_CPU_GraphToolTip" %>
<%-- Static help page: how to read the CPU graph of an Azure SQL Database. --%>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <meta charset="utf-8" />
    <title>Azure SQL Database CPU graph</title>
</head>
<body>
    <form id="form2" runat="server">
        <h3>Azure SQL Database CPU graph</h3>
        <p>The graph shows the CPU usage of the Azure SQL Database in percent of the limit of its service tier, sampled at
            each data pull of the monitoring job. Sustained values near 100 % mean the database is throttled: tune the most
            expensive queries or move the database to a higher service tier.</p>
    </form>
</body>
</html>
